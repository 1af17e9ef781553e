/*
 * Each test plays one job of the plug-in end to end, as example/Program.cs does, and checks the
 * result on the scene objects, the written config file or the captured console. The common setup
 * in HostTest gives every test the default config and no live sticks, and Frames drives the weapon
 * and stick updates. Spawn places a stick at Marker to have it worn, and anywhere else to leave it
 * as an ordinary thrown one.
 */
using System.IO;
using GlowStickOnBodyRestored;
using Player;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>One test for each job in JOBS.md, through the plug-in as EntryPoint.Load joins it.</summary>
public sealed class JobTests : HostTest
{
    [Fact]
    public void Load_binds_the_config_file_and_logs_the_start_up_lines()
    {
        // Load has written this file under the temporary working directory that PluginFixture
        // chose.
        string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "SelroTra.GlowStickOnBodyRestored.cfg"));
        Assert.Contains("[彩虹变色]", cfg);
        Assert.Contains("[荧光棒寿命]", cfg);
        Assert.Contains("变色风格 = 平滑色相环", cfg);
        Assert.Contains("寿命倍率 = 1", cfg);
        Assert.Contains("[GSOB-Restored]", PluginFixture.LoadLog);
        // The exact start-up lines with the default values, so a changed default or wording fails
        // here.
        Assert.Contains("[GSOB-Rainbow] 彩虹变色默认开启（config 可关）：启用=True 风格=平滑色相环 周期=3s", PluginFixture.LoadLog);
        Assert.Contains("[GSOB-Life] 寿命策略：永久发光=True 倍率=1 仅挂身=False", PluginFixture.LoadLog);
    }

    [Fact]
    public void Fire_with_a_glow_stick_hangs_one_on_the_player()
    {
        PlayerAgent me = Player(local: true);
        ThrowingWeapon weapon = Weapon(me);
        // Three throwables, so the one spent by the fake throw can be seen.
        PlayerBackpackManager.LocalBackpack.AmmoStorage.UpdateBulletsInPack(AmmoType.Throwable, 3);
        int ammo = PlayerBackpackManager.LocalBackpack.AmmoStorage.GetBulletsInPack(AmmoType.Throwable);

        Frames(1, weapon, fire: true);

        Assert.Contains($"[sound] event {AK.EVENTS.GLOWSTICKBOUNCE}", Out.ToString());
        Assert.Contains("[net] throw status Throw", Out.ToString());
        Assert.Equal(ammo - 1, PlayerBackpackManager.LocalBackpack.AmmoStorage.GetBulletsInPack(AmmoType.Throwable));
        Assert.False(weapon.m_ready);
        // The weapon is ready again 0.5 s after the throw, measured on Clock.Time.
        Assert.Equal(Clock.Time + 0.5f, weapon.m_gotoReadyTimer, 3);
        GlowstickInstance stick = Assert.Single(ItemReplicationManager.LiveSticks);
        Assert.Same(me.transform, stick.transform.parent);
        // Hung three units above the player's root and shrunk to 1e-5. The collider is off,
        // gravity is off and the velocity is zero, so the stick stays where it is hung.
        Near(new Vector3(0f, 3f, 0f), stick.transform.localPosition);
        Assert.Equal(0.00001f, stick.transform.localScale.x);
        Assert.False(stick.GetComponent<BoxCollider>().enabled);
        Assert.False(stick.GetComponent<Rigidbody>().useGravity);
        Near(Vector3.zero, stick.GetComponent<Rigidbody>().velocity);
        // The stand-in's sticks start with 20 s; the first FadeIn frame halves it.
        Assert.Equal(10f, stick.s_lightLifeTime);
        // The local player's worn light gets four times the base range. A teammate's gets twice,
        // and a thrown one keeps the base range (see RuleTests).
        Assert.Equal(stick.s_lightRange * 4f, stick.m_light.Range);
        Near(new Vector3(0.4f, 0.8f, -0.3f), stick.m_light.transform.position);

        // 31 more frames make 32 in all, about 0.53 s, which passes the 0.5 s ready timer.
        Frames(31, weapon);
        Assert.True(weapon.m_ready);
        Assert.False(weapon.m_hasThrown);
    }

    [Fact]
    public void A_teammates_stick_goes_on_the_right_thigh()
    {
        // A teammate with the right upper leg bone, and a stick spawned at the marker.
        GlowstickInstance stick = Spawn(Player(local: false, bone: true), Marker);
        Frames(1);

        Assert.Equal("RightUpperLeg_Roll", stick.transform.parent.gameObject.name);
        Near(new Vector3(-0.14f, 0f, 0.1f), stick.transform.localPosition);
        Near(new Vector3(0f, 90f, 100f), stick.transform.localEulerAngles);
        Assert.Equal(stick.s_lightRange * 2f, stick.m_light.Range);
    }

    [Fact]
    public void A_new_stick_makes_the_old_one_fade_out_and_park()
    {
        PlayerAgent me = Player(local: true);
        GlowstickInstance old = Spawn(me, Marker);
        // 70 frames, about 1.17 s, are enough to finish fading in.
        Frames(70);
        Assert.Equal(GlowstickInstance.eFadeState.One, old.m_state);

        Spawn(me, Marker);
        Frames(1);
        Assert.Equal(GlowstickInstance.eFadeState.FadeOut, old.m_state);
        // At a third per second a full fade lasts 3 s, or 180 frames, so the 200 frames below
        // reach Done.
        Assert.Equal(1f / 3f, old.m_progressionSpeed, 5);

        Frames(200);
        Assert.Equal(GlowstickInstance.eFadeState.Done, old.m_state);
        Assert.Null(old.transform.parent);
        // Once Done, the stick is detached and parked at the marker together with its light.
        Near(Marker, old.transform.position);
        Near(Marker, old.m_light.transform.position);
    }

    [Fact]
    public void Permanent_sticks_never_go_out_and_others_live_by_the_multiplier()
    {
        GlowstickInstance permanent = Spawn(Player(local: true), new Vector3(4f, 0f, 4f));
        Frames(70);
        // Forcing a fade-out shows that a permanent stick is revived on the next frame at full
        // progression.
        permanent.m_state = GlowstickInstance.eFadeState.FadeOut;
        Frames(1);
        Assert.Equal(GlowstickInstance.eFadeState.One, permanent.m_state);
        Assert.Equal(1f, permanent.m_progression);

        ModConfig.Permanent.Value = false;
        ModConfig.LifeMultiplier.Value = 2f;
        ModConfig.Diag.Value = true;
        // Config changes take effect for sticks spawned after them.
        GlowstickInstance scaled = Spawn(Player(local: true), new Vector3(4f, 0f, 4f));
        Frames(1);
        // The 20 s starting life times the multiplier of 2.
        Assert.Equal(40f, scaled.s_lightLifeTime);
        // With permanence off, the scaled life is set once and a later change is left alone for
        // the next 3 s.
        scaled.s_lightLifeTime = 5f;
        Frames(179);
        Assert.Equal(5f, scaled.s_lightLifeTime);
        // The diagnostic life line comes once a second, so 180 frames give 2 or 3 lines depending
        // on where the second boundaries fall.
        Assert.InRange(Lines("[GSOB-Life] permanent="), 2, 3);
    }

    [Fact]
    public void Every_stick_light_and_body_take_the_colour_of_the_hue_wheel()
    {
        GlowstickInstance stick = Spawn(Player(local: true), new Vector3(4f, 0f, 4f));
        Frames(10);

        // A period of 3.0 s, the default from the config.
        Rgb hue = RainbowCycle.EvaluateSmoothHue(Time.time, 3.0);
        Near(hue.R, hue.G, hue.B, 1f, stick.m_light.Color);
        Near(hue.R, hue.G, hue.B, 1f, Body(stick));
        // The stand-in's emission is (0.3, 1.5, 0.4): its brightest channel scales the tint.
        Near(hue.R * 1.5f, hue.G * 1.5f, hue.B * 1.5f, 1f, Body(stick, EmissionId));
    }

    [Fact]
    public void The_held_glow_stick_body_follows_the_cycle()
    {
        ThrowingWeapon weapon = Weapon(Player(local: true));
        Frames(5, weapon);

        Rgb hue = RainbowCycle.EvaluateSmoothHue(Time.time, 3.0);
        Near(hue.R, hue.G, hue.B, 1f, Body(weapon));
    }

    [Fact]
    public void Despawn_and_a_level_change_forget_the_sticks()
    {
        PlayerAgent me = Player(local: true);
        GlowstickInstance stick = Spawn(me, Marker);
        Frames(2);
        int id = stick.gameObject.GetInstanceID();
        // Taken before the despawn, to show that the registry hands out a new cycle for the same
        // id afterwards.
        RainbowCycle cycle = RainbowRegistry.Get(id);
        Material tinted = stick.GetComponent<MeshRenderer>().material;

        stick.OnDespawn();
        Assert.False(StickManager.IsLocalStick.ContainsKey(id));
        Assert.False(StickManager.IsValidStick.ContainsKey(id));
        Assert.NotSame(cycle, RainbowRegistry.Get(id));
        // The forgotten id has no stored baseline, so the value passed in comes back.
        Assert.Equal(7f, GlowLifeRegistry.Baseline(id, 7f));
        // The tinted material copy is destroyed with the stick, not left until an asset unload.
        Assert.True(tinted == null);

        tinted = Spawn(me, Marker).GetComponent<MeshRenderer>().material;
        Frames(1);
        // State 10 clears every stick and plays the bounce sound at (0, -100, 0).
        new GameStateManager().DoChangeState((eGameStateName)10);
        Assert.True(tinted == null);
        Assert.Empty(StickManager.IsLocalStick);
        Assert.Empty(StickManager.IsValidStick);
        Assert.Contains($"[sound] event {AK.EVENTS.GLOWSTICKBOUNCE} at (0.00, -100.00, 0.00)", Out.ToString());
    }
}
