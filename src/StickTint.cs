/*
 * Recolours a glow stick's renderers and lights. The first Apply for a GameObject builds a Target,
 * which lists per-renderer material copies, colour-like shader property IDs, each material's
 * original emission brightness, and the Light and EffectLight components in its children, and
 * caches it by instance ID. Later calls only write the new colour through ApplyTo. If applying
 * throws, the cache entry is dropped so that the next Apply rebuilds it. Forget and Clear are the
 * calls that destroy the cached material copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace GlowStickOnBodyRestored;

internal static class StickTint
{
    /// <summary>
    /// Materials and EmissionScale line up by index, one entry per material. PropIds and PropNames
    /// line up with each other and are the union over all materials, so every material is given
    /// every collected property.
    /// </summary>
    private sealed class Target
    {
        public Material[] Materials = Array.Empty<Material>();
        public int[] PropIds = Array.Empty<int>();
        public string[] PropNames = Array.Empty<string>();
        /// <summary>
        /// Holds the largest RGB channel of each material's emission colour as it was when built,
        /// or 0 if the material has none or it could not be read.
        /// </summary>
        public float[] EmissionScale = Array.Empty<float>();
        public Light[] UnityLights = Array.Empty<Light>();
        public EffectLight[] EffectLights = Array.Empty<EffectLight>();
        /// <summary>
        /// Set once the diagnostic probe line has been written for this target, so it is logged at
        /// most once per build.
        /// </summary>
        public bool ProbeLogged;
    }

    /// <summary>
    /// Keyed by GameObject instance ID. An entry stays until Forget, Clear or an exception in
    /// ApplyTo removes it.
    /// </summary>
    private static readonly Dictionary<int, Target> Cache = new();
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly string[] FallbackPropNames =
    {
        "_Color", "_BaseColor", "_TintColor", "_SwatchColor", "_MainColor", "_GlowColor"
    };
    /// <summary>
    /// A name that matched a colour keyword is still rejected if it contains any of these.
    /// "emission" is here because _EmissionColor is scaled separately in ApplyTo.
    /// </summary>
    private static readonly string[] ExcludeHints =
    {
        "specular", "rim", "shadow", "ambient", "outline", "fog", "mask", "emission",
        "back", "front", "detail", "eye", "hair"
    };

    public static void Apply(GameObject go, Color color, bool mounted, bool custom)
    {
        int id;
        // A null go throws here, and the call then does nothing.
        try { id = go.GetInstanceID(); } catch { return; }

        if (!Cache.TryGetValue(id, out Target target) || target == null)
        {
            target = Build(go);
            Cache[id] = target;
        }

        try
        {
            ApplyTo(target, color, custom);
        }
        catch
        {
            // With the entry gone, the next Apply calls Build again. The rest of this call still
            // uses the old target for the probe log.
            Cache.Remove(id);
        }

        // A rebuilt target starts with ProbeLogged false, so the probe is logged again after a
        // rebuild.
        if (!target.ProbeLogged && ModConfig.Diag.Value)
        {
            target.ProbeLogged = true;
            EntryPoint.Logger?.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[GSOB-Rainbow] body-probe obj={0} mats={1} props={2} emission={3} lights={4} mounted={5}",
                go.name,
                target.Materials.Length,
                string.Join("|", target.PropNames),
                JoinFloats(target.EmissionScale),
                target.UnityLights.Length + target.EffectLights.Length,
                mounted));
        }
    }

    public static void Forget(int instanceId)
    {
        if (Cache.Remove(instanceId, out Target target)) Release(target);
    }

    public static void Clear()
    {
        foreach (Target target in Cache.Values) Release(target);
        Cache.Clear();
    }

    /// <summary>
    /// Destroys the per-renderer material copies that Build took, which Unity would otherwise keep
    /// until a full asset unload.
    /// </summary>
    private static void Release(Target target)
    {
        foreach (Material material in target.Materials) UnityEngine.Object.Destroy(material);
    }

    private static Target Build(GameObject go)
    {
        Target target = new();

        List<Material> materials = new();
        List<float> emissionScale = new();
        List<int> ids = new();
        List<string> names = new();

        foreach (Renderer renderer in CollectRenderers(go))
        {
            Material material = null;
            // In Unity, renderer.material gives a per-renderer material instance, so tinting does
            // not spill onto other objects sharing the material. Forget and Clear destroy it.
            try { material = renderer.material; } catch { }
            if (material == null)
            {
                continue;
            }

            materials.Add(material);

            // Example: an original emission of (0.5, 2, 1) gives a scale of 2. A later colour of
            // (1, 0.5, 0) then writes an emission of (2, 1, 0) in ApplyTo.
            float scale = 0f;
            try
            {
                if (material.HasProperty(EmissionId))
                {
                    Color em = material.GetColor(EmissionId);
                    scale = Mathf.Max(em.r, Mathf.Max(em.g, em.b));
                }
            }
            catch
            {
            }
            emissionScale.Add(scale);

            // The ids and names lists are shared across renderers, so properties found on one
            // material are added once for the whole object.
            CollectColorProps(material, ids, names);
        }

        target.Materials = materials.ToArray();
        target.EmissionScale = emissionScale.ToArray();
        target.PropIds = ids.ToArray();
        target.PropNames = names.ToArray();

        List<Light> unityLights = new();
        try
        {
            // Passing true includes lights on inactive children, so they are recoloured too.
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                if (light != null)
                {
                    unityLights.Add(light);
                }
            }
        }
        catch
        {
        }
        target.UnityLights = unityLights.ToArray();

        List<EffectLight> effectLights = new();
        try
        {
            foreach (EffectLight effectLight in go.GetComponentsInChildren<EffectLight>(true))
            {
                if (effectLight != null)
                {
                    effectLights.Add(effectLight);
                }
            }
        }
        catch
        {
        }
        target.EffectLights = effectLights.ToArray();

        return target;
    }

    private static List<Renderer> CollectRenderers(GameObject go)
    {
        List<Renderer> list = new();

        try
        {
            // MeshRenderers come before SkinnedMeshRenderers, and inactive children are included.
            // This order sets the indexes that Materials and EmissionScale share.
            foreach (MeshRenderer mesh in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mesh != null)
                {
                    list.Add(mesh);
                }
            }
        }
        catch
        {
        }

        try
        {
            foreach (SkinnedMeshRenderer skinned in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skinned != null)
                {
                    list.Add(skinned);
                }
            }
        }
        catch
        {
        }

        return list;
    }

    private static void CollectColorProps(Material material, List<int> ids, List<string> names)
    {
        Shader shader = null;
        // If the shader can't be read, the scan is skipped, but the fallback names below are still
        // checked.
        try { shader = material.shader; } catch { }

        if (shader != null)
        {
            int count = 0;
            try { count = shader.GetPropertyCount(); } catch { count = 0; }

            for (int i = 0; i < count; i++)
            {
                string propName = null;
                try { propName = shader.GetPropertyName(i); } catch { }
                if (string.IsNullOrEmpty(propName) || !IsColorLike(propName))
                {
                    continue;
                }
                AddProp(propName, ids, names);
            }
        }

        // Fallback names only need to exist on the material and are not passed through
        // IsColorLike.
        foreach (string propName in FallbackPropNames)
        {
            try
            {
                if (material.HasProperty(propName))
                {
                    AddProp(propName, ids, names);
                }
            }
            catch
            {
            }
        }
    }

    private static void AddProp(string propName, List<int> ids, List<string> names)
    {
        int id = Shader.PropertyToID(propName);
        // Checking by ID removes duplicates between the shader scan, the fallbacks and other
        // materials, and keeps the order in which each name was first found.
        if (ids.Contains(id))
        {
            return;
        }

        ids.Add(id);
        names.Add(propName);
    }

    private static bool IsColorLike(string propName)
    {
        // Example: "_RimColor" matches "color" but is rejected for "rim", "_BackColor" is rejected
        // for "back", and "_GlowTint" is accepted.
        string lower = propName.ToLowerInvariant();
        bool hit = lower.Contains("color") || lower.Contains("colour") || lower.Contains("swatch") ||
                   lower.Contains("tint") || lower.Contains("glow");
        if (!hit)
        {
            return false;
        }

        foreach (string hint in ExcludeHints)
        {
            if (lower.Contains(hint))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// With custom set, the lights get the colour premultiplied by its alpha, as the patch gives
    /// m_light; the materials keep the colour as given.
    /// </summary>
    private static void ApplyTo(Target target, Color color, bool custom)
    {
        // Only the lights use this premultiplied colour. The materials below get the colour
        // unchanged.
        Color lightColor = custom ? RainbowRegistry.LightColor(color) : color;
        for (int i = 0; i < target.Materials.Length; i++)
        {
            Material material = target.Materials[i];
            if (material == null)
            {
                continue;
            }

            for (int j = 0; j < target.PropIds.Length; j++)
            {
                // Every collected property is written, including ones found on a different
                // material of the same object.
                material.SetColor(target.PropIds[j], color);
            }

            float scale = target.EmissionScale[i];
            // Materials whose original emission was zero or nearly zero keep their emission, so
            // this never makes a non-glowing part start to glow.
            if (scale > 0.0001f)
            {
                material.SetColor(EmissionId,
                    new Color(color.r * scale, color.g * scale, color.b * scale, color.a));
            }
        }

        for (int i = 0; i < target.UnityLights.Length; i++)
        {
            Light light = target.UnityLights[i];
            if (light != null)
            {
                light.color = lightColor;
            }
        }

        for (int i = 0; i < target.EffectLights.Length; i++)
        {
            EffectLight effectLight = target.EffectLights[i];
            if (effectLight != null)
            {
                effectLight.Color = lightColor;
            }
        }
    }

    /// <summary>
    /// Example: {0, 1.5, 2.25} becomes "0|1.5|2.25". Values are rounded to at most three decimals
    /// with the invariant culture, so the log does not depend on locale.
    /// </summary>
    private static string JoinFloats(float[] values)
    {
        StringBuilder sb = new();
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0)
            {
                sb.Append('|');
            }
            sb.Append(values[i].ToString("0.###", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }
}
