// Stand-in for the game that loads the plug-in, which cannot be had here: its players, items,
// glow sticks, replication, input, clock, sound and game states, with only the members that the
// plug-in and the example use and the plain behaviour that its jobs need. Sound and the network are
// a printed line. Methods that the plug-in patches are declared on the patched type and never
// inlined, so that Harmony's patches run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using GameData;
using Player;
using UnityEngine;

namespace GameData
{
    public sealed class ItemDataBlock
    {
        public string name { get; set; } = "";
        public uint persistentID { get; set; }
    }
}

namespace TargetTransforms
{
    /// <summary>A named point on a character's body, such as a bone.</summary>
    public sealed class TargetTransform : MonoBehaviour
    {
    }
}

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public bool IsLocallyOwned { get; set; }
        public Vector3 Position => transform.position;
        public object CourseNode { get; set; }
    }
}

namespace Player
{
    public sealed class PlayerAgent : Agent
    {
        public eFocusState InputFilter { get; set; }
        public FPSCamera FPSCamera { get; } = new();
        public FirstPersonItemHolder FPItemHolder { get; } = new();
        public PlayerSync Sync { get; } = new();
    }

    public sealed class FPSCamera
    {
        public Vector3 Position { get; set; }
        public Vector3 FlatForward { get; set; }
        public Vector3 FlatRight { get; set; }
        public Vector3 CameraRayDir { get; set; }
    }

    public sealed class FirstPersonItemHolder
    {
        public bool ItemHiddenTrigger { get; set; }
    }

    public sealed class PlayerSync
    {
        public void SendThrowStatus(pPlayerThrowStatus.StatusEnum status, bool applyLocally) =>
            Console.WriteLine($"[net] throw status {status} sent");
    }

    public struct pPlayerThrowStatus
    {
        public enum StatusEnum
        {
            Throw = 2
        }
    }

    public static class PlayerBackpackManager
    {
        public static PlayerBackpack LocalBackpack { get; set; } = new();
    }

    public sealed class PlayerBackpack
    {
        public PlayerAmmoStorage AmmoStorage { get; } = new();
    }

    /// <summary>Counts the ammo in the pack per type; a count never goes below 0.</summary>
    public sealed class PlayerAmmoStorage
    {
        private readonly Dictionary<AmmoType, int> _bullets = new();

        public void UpdateBulletsInPack(AmmoType ammoType, int bulletCount) =>
            _bullets[ammoType] = Math.Max(0, GetBulletsInPack(ammoType) + bulletCount);

        public int GetBulletsInPack(AmmoType ammoType) => _bullets.TryGetValue(ammoType, out int count) ? count : 0;
    }
}

namespace AK
{
    public static class EVENTS
    {
        public const uint GLOWSTICKBOUNCE = 1001u;
    }
}

public enum AmmoType
{
    Throwable = 5
}

public enum ItemMode
{
    Attached = 3
}

public enum InputAction
{
    Fire = 7
}

public enum eFocusState
{
    FPS
}

/// <summary>The game's states are known here only by number.</summary>
public enum eGameStateName
{
}

/// <summary>The game's clock; the host sets it each frame.</summary>
public static class Clock
{
    public static float Time { get; set; }
}

public static class InputMapper
{
    private static InputAction? s_pressed;
    private static float s_pressedAt;

    /// <summary>The host presses an action in the frame at the current Clock.Time.</summary>
    public static void Press(InputAction action)
    {
        s_pressed = action;
        s_pressedAt = Clock.Time;
    }

    /// <summary>True only in the frame in which the action was pressed.</summary>
    public static bool GetButtonDown(InputAction action, eFocusState filter) =>
        s_pressed == action && s_pressedAt == Clock.Time;
}

public sealed class CellSoundPlayer
{
    public void Post(uint eventID, Vector3 position) => CellSound.Post(eventID, position);
}

public static class CellSound
{
    public static void Post(uint eventID, Vector3 position) => Console.WriteLine($"[sound] event {eventID} at {position}");
}

public class Item : MonoBehaviour
{
    public PlayerAgent Owner { get; set; }
    public ItemDataBlock ItemDataBlock { get; set; }
}

/// <summary>A light of the game's own, with its reach and colour.</summary>
public sealed class EffectLight : Component
{
    public float Range { get; set; }
    public Color Color { get; set; }
}

public sealed class ThrowingWeapon : Item
{
    public bool m_ready = true;
    public bool m_inThrowCharge;
    public bool m_inThrowRelease;
    public bool m_hasThrown;
    public bool m_waitingForReady;
    public float m_gotoReadyTimer;

    public bool IsEnabled { get; set; } = true;
    public bool CanWield { get; set; } = true;
    public bool FireButtonPressed { get; set; }
    public CellSoundPlayer Sound { get; } = new();

    /// <summary>Once Clock.Time passes the ready timer while waiting, the weapon is ready again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_waitingForReady && Clock.Time > m_gotoReadyTimer)
        {
            m_waitingForReady = false;
            m_ready = true;
            m_hasThrown = false;
        }
    }
}

public sealed class GlowstickInstance : Item
{
    public enum eFadeState
    {
        Zero = 0,
        FadeIn = 1,
        One = 2,
        FadeOut = 3,
        Done = 4
    }

    public eFadeState m_state;
    public float m_progression;
    public float m_progressionSpeed = 1f;
    public float s_lightLifeTime = 20f;
    public float s_lightRange = 5f;
    public EffectLight m_light;
    public Color m_LightColorTarget = new(0.3f, 1f, 0.4f, 1f);

    private float _timeInOne;

    /// <summary>
    /// The fade cycle: Zero, FadeIn up to full, s_lightLifeTime seconds in One (counted afresh
    /// each time the stick is in One again), FadeOut down to Done.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_state != eFadeState.One) _timeInOne = 0f;
        switch (m_state)
        {
            case eFadeState.Zero:
                m_state = eFadeState.FadeIn;
                m_progression = 0f;
                break;
            case eFadeState.FadeIn:
                m_progression += m_progressionSpeed * Time.deltaTime;
                if (m_progression >= 1f)
                {
                    m_progression = 1f;
                    m_state = eFadeState.One;
                }
                break;
            case eFadeState.One:
                _timeInOne += Time.deltaTime;
                if (_timeInOne >= s_lightLifeTime)
                {
                    m_state = eFadeState.FadeOut;
                    _timeInOne = 0f;
                }
                break;
            case eFadeState.FadeOut:
                m_progression -= m_progressionSpeed * Time.deltaTime;
                if (m_progression <= 0f)
                {
                    m_progression = 0f;
                    m_state = eFadeState.Done;
                }
                break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDespawn() => ItemReplicationManager.Despawned(this);
}

public sealed class ItemReplicator
{
    public Item Item { get; set; }
}

public struct pItemData
{
    public uint itemID_gearCRC;
}

public struct pItemSpawnData
{
    public Vector3 position;
}

public sealed class ItemReplicationManager
{
    private static readonly ItemReplicationManager s_current = new();
    private static readonly List<GlowstickInstance> s_live = new();

    /// <summary>The spawned glow sticks not yet despawned, for the host to update.</summary>
    public static IReadOnlyList<GlowstickInstance> LiveSticks => s_live;

    /// <summary>
    /// Spawns a glow stick as replication would, at the given position with the given owner, and
    /// hands it to OnItemSpawn.
    /// </summary>
    public static void ThrowItem(pItemData data, object container, ItemMode mode, Vector3 position,
        Quaternion rotation, Vector3 velocity, Vector3 targetPosition, object courseNode, PlayerAgent player)
    {
        GameObject go = new("Consumable_GlowStick_Instance");
        GameObject lightObject = new("Light");
        lightObject.transform.parent = go.transform;
        go.transform.position = position;
        go.transform.rotation = rotation;
        GlowstickInstance stick = go.AddComponent<GlowstickInstance>();
        stick.Owner = player;
        stick.m_light = lightObject.AddComponent<EffectLight>();
        stick.m_light.Range = stick.s_lightRange;
        stick.m_light.Color = stick.m_LightColorTarget;

        var material = new Material(new Shader("_Color", "_EmissionColor", "_RimColor"));
        material.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(0.3f, 1.5f, 0.4f, 1f));
        go.AddComponent<MeshRenderer>().material = material;
        go.AddComponent<BoxCollider>();
        go.AddComponent<Rigidbody>().velocity = velocity;

        s_current.OnItemSpawn(new pItemSpawnData { position = position }, new ItemReplicator { Item = stick });
    }

    internal static void Despawned(GlowstickInstance stick) => s_live.Remove(stick);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnItemSpawn(pItemSpawnData spawnData, ItemReplicator replicator)
    {
        if (replicator.Item is GlowstickInstance stick) s_live.Add(stick);
    }
}

public sealed class GameStateManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoChangeState(eGameStateName nextState) => Console.WriteLine($"[game] state {(int)nextState}");
}
