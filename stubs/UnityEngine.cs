// Stand-in for the Unity engine, which cannot be had here: plain objects, components and a
// transform hierarchy with only the members that the plug-in, the game's stand-ins and the example
// use. Nothing is rendered; positions are translations through the parents, without rotation or
// scale, and every object counts as active.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        private bool _destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            // Unity delays destruction until the end of the frame. Here the object is marked at
            // once and compares equal to null immediately.
            if (obj is not null) obj._destroyed = true;
        }

        public static bool operator ==(Object a, Object b) =>
            a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found) return found;
            }
            return default;
        }

        /// <summary>This object's components of type T, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, List<T> found)
        {
            foreach (Component component in node.gameObject._components)
            {
                if (component is T match) found.Add(match);
            }
            foreach (Transform child in node.Children) Collect(child, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        private Transform _parent;

        internal readonly List<Transform> Children = new();

        /// <summary>Keeps the world position, as Unity's parent setter does.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 world = position;
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
                position = world;
            }
        }

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 localEulerAngles { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);

        public Vector3 normalized
        {
            get
            {
                float length = MathF.Sqrt(x * x + y * y + z * z);
                return length > 1e-5f ? this * (1f / length) : zero;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Quaternion
    {
        public float w;

        public static Quaternion identity => new() { w = 1f };
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.000}, {1:0.000}, {2:0.000}, {3:0.000})", r, g, b, a);
    }

    /// <summary>The frame clock; the host sets it each frame.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new();
        private readonly string[] _properties;

        public Shader(params string[] properties)
        {
            _properties = properties;
        }

        /// <summary>The same id for the same name, as long as the process runs.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_ids.Count + 1;
                s_ids[name] = id;
            }
            return id;
        }

        public int GetPropertyCount() => _properties.Length;

        public string GetPropertyName(int index) => _properties[index];
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new();

        public Material(Shader shader)
        {
            this.shader = shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                // Every listed property starts as opaque white, whatever default the shader would
                // give in Unity.
                _colors[Shader.PropertyToID(shader.GetPropertyName(i))] = new Color(1f, 1f, 1f, 1f);
            }
        }

        public Shader shader { get; }

        public bool HasProperty(int nameID) => _colors.ContainsKey(nameID);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color color) ? color : default;

        /// <summary>As in Unity, a property that the shader lacks is ignored.</summary>
        public void SetColor(int nameID, Color value)
        {
            if (HasProperty(nameID)) _colors[nameID] = value;
        }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// In Unity, reading material hands back a per-renderer copy. Here it returns the very
        /// instance that was assigned.
        /// </summary>
        public Material material { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class Light : Component
    {
        public Color color { get; set; }
    }

    public sealed class BoxCollider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool useGravity { get; set; } = true;
        public bool freezeRotation { get; set; }
    }
}
