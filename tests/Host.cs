/*
 * Loads the plug-in once for the whole run and lets every test drive it through the same static
 * scene, clock and console capture. PluginFixture switches to a fresh temporary directory, routes
 * the console into the shared Out writer and runs EntryPoint.Load. Each HostTest constructor then
 * despawns any live sticks, binds a new config file and clears Out, so a test only sees its own
 * output. The helpers build players and glow-stick weapons, spawn sticks and step frames by
 * advancing Time.time and Clock.Time together and updating the weapon and every live stick.
 * Parallel runs are turned off because all of this state is static.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using GameData;
using GlowStickOnBodyRestored;
using Player;
using TargetTransforms;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Loads the plug-in once per run, as BepInEx would, in a fresh working directory.</summary>
public sealed class PluginFixture
{
    /// <summary>
    /// Taken before any test starts, since each HostTest constructor clears Out and would wipe the
    /// start-up lines.
    /// </summary>
    public static string LoadLog;

    public PluginFixture()
    {
        // A fresh working directory means the plug-in's relative BepInEx/config path is written
        // anew, so JobTests reads the default file.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("gsob-").FullName);
        // Redirected before Load so the start-up log lines land in Out.
        Console.SetOut(HostTest.Out);
        new EntryPoint().Load();
        LoadLog = HostTest.Out.ToString();
    }
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}

/// <summary>
/// Plays the game's part on the stand-ins, as example/ does. Each test starts with no live stick
/// and the default config.
/// </summary>
[Collection("plugin")]
public abstract class HostTest
{
    public static readonly StringWriter Out = new();
    protected static readonly Vector3 Marker = new(0f, -2000f, 0f);
    protected static readonly int BodyId = Shader.PropertyToID("_Color");
    protected static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    protected HostTest()
    {
        // Iterates a copy, because despawning takes sticks out of LiveSticks and every test must
        // start with none.
        foreach (GlowstickInstance stick in ItemReplicationManager.LiveSticks.ToArray()) stick.OnDespawn();
        // A random, not yet existing file name gives each test the default config values again.
        ModConfig.Init(new ConfigFile(Path.GetRandomFileName() + ".cfg"));
        Out.GetStringBuilder().Clear();
    }

    protected static void Frames(int count, ThrowingWeapon weapon = null, bool fire = false)
    {
        for (int i = 0; i < count; i++)
        {
            Time.deltaTime = 1f / 60f;
            // Time keeps running across tests and is never reset, so tests read Time.time rather
            // than assume a start value.
            Time.time = Clock.Time = Time.time + Time.deltaTime;
            // Fire is pressed only on the first frame of the batch.
            if (fire && i == 0) InputMapper.Press(InputAction.Fire);
            weapon?.Update();
            foreach (GlowstickInstance stick in ItemReplicationManager.LiveSticks.ToArray()) stick.Update();
        }
    }

    protected static PlayerAgent Player(bool local, bool bone = false)
    {
        PlayerAgent player = new GameObject(local ? "Me" : "Mate").AddComponent<PlayerAgent>();
        player.IsLocallyOwned = local;
        player.FPSCamera.Position = new Vector3(0f, 1.6f, 0f);
        player.FPSCamera.FlatForward = new Vector3(0f, 0f, 2f);
        player.FPSCamera.FlatRight = new Vector3(1f, 0f, 0f);
        if (bone)
        {
            var leg = new GameObject("RightUpperLeg_Roll");
            leg.AddComponent<TargetTransform>();
            // The bone is left at the player's origin.
            leg.transform.parent = player.transform;
        }
        return player;
    }

    protected static ThrowingWeapon Weapon(PlayerAgent owner, string name = "CONSUMABLE_GlowStick")
    {
        var held = new GameObject("Held");
        held.transform.parent = owner.transform;
        held.AddComponent<MeshRenderer>().material = new Material(new Shader("_Color", "_EmissionColor"));
        ThrowingWeapon weapon = held.AddComponent<ThrowingWeapon>();
        weapon.Owner = owner;
        weapon.ItemDataBlock = new ItemDataBlock { name = name };
        return weapon;
    }

    protected static GlowstickInstance Spawn(PlayerAgent owner, Vector3 at)
    {
        ItemReplicationManager.ThrowItem(new pItemData(), null, ItemMode.Attached, at, Quaternion.identity,
            new Vector3(0f, 1f, 3f), at, null, owner);
        // Takes the last entry, so ThrowItem must append the new stick to LiveSticks.
        return ItemReplicationManager.LiveSticks[^1];
    }

    /// <summary>
    /// Property 0 selects the body colour. Shader.PropertyToID counts from 1 here, so 0 never names
    /// a real property.
    /// </summary>
    protected static Color Body(Component item, int property = 0) =>
        item.GetComponent<MeshRenderer>().material.GetColor(property == 0 ? BodyId : property);

    /// <summary>
    /// Counts lines of this test's output only, since the constructor cleared Out.
    /// </summary>
    protected static int Lines(string part) =>
        Out.ToString().Split('\n').Count(line => line.Contains(part));

    protected static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 3);
        Assert.Equal(expected.y, actual.y, 3);
        Assert.Equal(expected.z, actual.z, 3);
    }

    protected static void Near(float r, float g, float b, float a, Color actual)
    {
        Assert.Equal(r, actual.r, 3);
        Assert.Equal(g, actual.g, 3);
        Assert.Equal(b, actual.b, 3);
        Assert.Equal(a, actual.a, 3);
    }
}
