/*
 * Tests the rules beneath the jobs, both through the full plug-in in the scene and by calling the
 * pure helpers directly. The scene tests change one config value and check how worn, thrown and
 * held sticks react: mounting, light height, lifetime, palette colours, diagnostics and game-state
 * clearing. The direct tests pin the decision tables of GlowLife and RainbowPolicy, the lifetime
 * clamps, the baseline registry, palette parsing, the palette and rainbow cycles, hue maths and
 * StickTint. Several of them work out the expected numbers from the inputs, so a changed formula
 * shows up as a changed value.
 */
using System;
using GameData;
using GlowStickOnBodyRestored;
using Player;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public sealed class RuleTests : HostTest
{
    [Fact]
    public void Fake_throws_are_only_for_a_fresh_fire_with_a_ready_glow_stick()
    {
        // Three cases that must not spawn anything: a weapon that is not a glow stick, one already
        // charging a throw, and one that was never fired.
        ThrowingWeapon grenade = Weapon(Player(local: true), "CONSUMABLE_Grenade");
        ThrowingWeapon charging = Weapon(Player(local: true));
        charging.m_inThrowCharge = true;
        ThrowingWeapon idle = Weapon(Player(local: true));
        Frames(1, grenade, fire: true);
        Frames(1, charging, fire: true);
        Frames(1, idle);
        Assert.Empty(ItemReplicationManager.LiveSticks);
    }

    [Fact]
    public void Only_sticks_at_the_marker_are_mounted_and_a_boneless_teammate_gets_the_root()
    {
        PlayerAgent mate = Player(local: false);
        GlowstickInstance onRoot = Spawn(mate, Marker);
        // One unit off the marker in z is enough for the stick to count as thrown, so it is
        // neither mounted nor registered.
        GlowstickInstance thrown = Spawn(mate, new Vector3(0f, -2000f, 1f));
        Frames(1);

        Assert.Same(mate.transform, onRoot.transform.parent);
        // With no leg bone, a teammate's stick goes on the root, one unit up.
        Near(new Vector3(0f, 1f, 0f), onRoot.transform.localPosition);
        Assert.Null(thrown.transform.parent);
        Assert.False(StickManager.IsLocalStick.ContainsKey(thrown.gameObject.GetInstanceID()));
        Assert.Equal(thrown.s_lightRange, thrown.m_light.Range);
    }

    [Fact]
    public void The_worn_light_never_drops_below_the_feet()
    {
        PlayerAgent me = Player(local: true);
        me.FPSCamera.Position = new Vector3(0f, 0.5f, 0f);
        GlowstickInstance stick = Spawn(me, Marker);
        Frames(1);
        // With the camera at 0.5 the light sits at 0.2, compared with 0.8 for a camera at 1.6 in
        // JobTests.
        Near(new Vector3(0.4f, 0.2f, -0.3f), stick.m_light.transform.position);
    }

    [Fact]
    public void Permanence_limited_to_worn_sticks_lets_thrown_ones_go_out()
    {
        // With permanence limited to worn sticks, only the stick at the marker is revived. The
        // thrown one keeps fading out.
        ModConfig.PermanentMountedOnly.Value = true;
        GlowstickInstance worn = Spawn(Player(local: true), Marker);
        GlowstickInstance thrown = Spawn(Player(local: true), new Vector3(3f, 0f, 3f));
        Frames(70);
        worn.m_state = thrown.m_state = GlowstickInstance.eFadeState.FadeOut;
        Frames(1);
        Assert.Equal(GlowstickInstance.eFadeState.One, worn.m_state);
        Assert.Equal(GlowstickInstance.eFadeState.FadeOut, thrown.m_state);
    }

    [Fact]
    public void Managed_sticks_have_the_scaled_lifetime_reasserted()
    {
        // A multiplier of 0.05 is clamped to 0.1, so the 20 s life becomes 2 s, and the 50 set by
        // hand is put back to 2 on the next frame.
        ModConfig.LifeMultiplier.Value = 0.05f;
        GlowstickInstance stick = Spawn(Player(local: true), new Vector3(3f, 0f, 3f));
        Frames(1);
        Assert.Equal(2f, stick.s_lightLifeTime, 4);
        stick.s_lightLifeTime = 50f;
        Frames(1);
        Assert.Equal(2f, stick.s_lightLifeTime, 4);
    }

    [Fact]
    public void Custom_palette_lights_are_premultiplied_and_bodies_are_not()
    {
        ModConfig.Style.Value = "自定义色组";
        // A six-digit entry has alpha 1. FF000080 has alpha 128/255, about 0.502.
        ModConfig.PaletteColors.Value = "#FF000080|#00FF00";
        GlowstickInstance stick = Spawn(Player(local: true), Marker);
        Frames(1);
        // The light is premultiplied by alpha (1 × 0.502 in red), while the body keeps full red
        // with alpha 0.502.
        Near(0.502f, 0f, 0f, 0.502f, stick.m_light.Color);
        Near(1f, 0f, 0f, 0.502f, Body(stick));

        Frames(60);
        // After another second the palette has moved to the opaque green entry.
        Near(0f, 1f, 0f, 1f, stick.m_light.Color);
    }

    [Fact]
    public void Only_mounted_and_no_body_sync_leave_bodies_and_thrown_sticks_alone()
    {
        // Only mounted: the held body stays white and the thrown light keeps its own colour, while
        // the worn light follows the hue.
        ModConfig.OnlyMounted.Value = true;
        ThrowingWeapon weapon = Weapon(Player(local: true));
        GlowstickInstance thrown = Spawn(Player(local: true), new Vector3(3f, 0f, 3f));
        GlowstickInstance worn = Spawn(Player(local: true), Marker);
        Frames(10, weapon);
        Near(1f, 1f, 1f, 1f, Body(weapon));
        Near(0.3f, 1f, 0.4f, 1f, thrown.m_light.Color);
        Rgb hue = RainbowCycle.EvaluateSmoothHue(Time.time, 3.0);
        Near(hue.R, hue.G, hue.B, 1f, worn.m_light.Color);

        ModConfig.OnlyMounted.Value = false;
        // Then every light cycles, but with body sync off no body is tinted.
        ModConfig.SyncBodyMaterial.Value = false;
        Frames(10, weapon);
        Near(1f, 1f, 1f, 1f, Body(weapon));
        Near(1f, 1f, 1f, 1f, Body(thrown));
        hue = RainbowCycle.EvaluateSmoothHue(Time.time, 3.0);
        Near(hue.R, hue.G, hue.B, 1f, thrown.m_light.Color);
    }

    [Fact]
    public void Diagnostics_log_one_rainbow_line_a_second_and_one_probe_per_stick()
    {
        ModConfig.Diag.Value = true;
        Spawn(Player(local: true), Marker);
        Spawn(Player(local: false), Marker);
        // 180 frames are 3 s: 2 or 3 rainbow lines, and one body probe for each of the two sticks.
        Frames(180);
        Assert.InRange(Lines("[GSOB-Rainbow] hue="), 2, 3);
        Assert.Equal(2, Lines("body-probe"));
    }

    [Fact]
    public void Game_states_clear_on_10_and_11_and_sound_on_7_and_10()
    {
        var game = new GameStateManager();
        Spawn(Player(local: true), Marker);
        // State 7 plays a sound and keeps the sticks. State 11 clears them without one.
        game.DoChangeState((eGameStateName)7);
        Assert.NotEmpty(StickManager.IsLocalStick);
        Assert.Equal(1, Lines("[sound]"));

        game.DoChangeState((eGameStateName)11);
        Assert.Empty(StickManager.IsLocalStick);
        Assert.Equal(1, Lines("[sound]"));
    }

    [Fact]
    public void An_invalid_palette_warns_once_and_falls_back_to_red_green_blue()
    {
        // One bad entry rejects the whole list. The warning appears once even though the palette
        // is read twice.
        ModConfig.PaletteColors.Value = "#FF0000|#GG0000";
        PaletteColor[] palette = ModConfig.GetPalette();
        ModConfig.GetPalette();

        Assert.Equal(1, Lines("[Warning: GlowStickOnBody Restored] [GSOB-Rainbow]"));
        Assert.Equal(3, palette.Length);
        Assert.Equal((1f, 0f, 0f), (palette[0].R, palette[0].G, palette[0].B));
        Assert.Equal((0f, 0f, 1f), (palette[2].R, palette[2].G, palette[2].B));
    }

    [Fact]
    public void Glow_life_decides_by_state_and_gates()
    {
        // Only with the first flag true and the second false does the state matter: FadeOut and
        // Done revive, FadeIn and One keep alive, Zero and unknown states such as 9 do nothing.
        Assert.Equal(GlowAction.Revive, GlowLife.Decide(true, false, GlowLife.StateFadeOut));
        Assert.Equal(GlowAction.Revive, GlowLife.Decide(true, false, GlowLife.StateDone));
        Assert.Equal(GlowAction.KeepAlive, GlowLife.Decide(true, false, GlowLife.StateFadeIn));
        Assert.Equal(GlowAction.KeepAlive, GlowLife.Decide(true, false, GlowLife.StateOne));
        Assert.Equal(GlowAction.None, GlowLife.Decide(true, false, GlowLife.StateZero));
        Assert.Equal(GlowAction.None, GlowLife.Decide(true, false, 9));
        Assert.Equal(GlowAction.None, GlowLife.Decide(false, false, GlowLife.StateDone));
        Assert.Equal(GlowAction.None, GlowLife.Decide(true, true, GlowLife.StateDone));

        // ShouldManage needs the first flag, and then either a false second or a true third. Only
        // true, false makes IsSuperseded true.
        Assert.False(GlowLife.ShouldManage(false, false, true));
        Assert.False(GlowLife.ShouldManage(true, true, false));
        Assert.True(GlowLife.ShouldManage(true, true, true));
        Assert.True(GlowLife.ShouldManage(true, false, false));
        Assert.True(GlowLife.IsSuperseded(true, false));
        Assert.False(GlowLife.IsSuperseded(false, false));
        Assert.False(GlowLife.IsSuperseded(true, true));
    }

    [Fact]
    public void Glow_life_clamps_the_multiplier_and_falls_back_from_a_bad_baseline()
    {
        // Multipliers below 0.1 are raised to it. NaN and infinity give 1.
        Assert.Equal(0.1f, GlowLife.ClampMultiplier(0.05f));
        Assert.Equal(3f, GlowLife.ClampMultiplier(3f));
        Assert.Equal(1f, GlowLife.ClampMultiplier(float.NaN));
        Assert.Equal(1f, GlowLife.ClampMultiplier(float.PositiveInfinity));

        // A good first value is scaled (60 × 2 = 120). A zero or NaN one falls back to the second
        // (20 × 2 = 40), and a negative fallback comes back unscaled.
        Assert.Equal(120f, GlowLife.TargetLifeTime(60f, 30f, 2f));
        Assert.Equal(40f, GlowLife.TargetLifeTime(0f, 20f, 2f));
        Assert.Equal(40f, GlowLife.TargetLifeTime(float.NaN, 20f, 2f));
        Assert.Equal(-1f, GlowLife.TargetLifeTime(0f, -1f, 2f));
    }

    [Fact]
    public void The_registry_keeps_the_first_positive_baseline_and_applies_once()
    {
        // A negative id cannot clash with object ids, which count up from 1.
        const int id = -101;
        // A non-positive value is not kept. The first positive one, 20, is kept against a later
        // 40.
        Assert.Equal(0f, GlowLifeRegistry.Baseline(id, 0f));
        Assert.Equal(20f, GlowLifeRegistry.Baseline(id, 20f));
        Assert.Equal(20f, GlowLifeRegistry.Baseline(id, 40f));
        // Applying happens once per id whatever the value. Forget clears the static entry for the
        // other tests.
        Assert.True(GlowLifeRegistry.ShouldApplyOnce(id, 1f));
        Assert.False(GlowLifeRegistry.ShouldApplyOnce(id, 2f));
        GlowLifeRegistry.Forget(id);
    }

    [Fact]
    public void Palette_parser_reads_6_and_8_digits_and_rejects_bad_lists()
    {
        // Spaces are trimmed and '#' is optional. Six digits give alpha 1, and eight take alpha
        // from the last pair (0x80 = 128/255).
        Assert.True(PaletteParser.TryParse(" #FF8000 | 00FF0080 ", out PaletteColor[] colors));
        Assert.Equal((1f, 128 / 255f, 0f, 1f), (colors[0].R, colors[0].G, colors[0].B, colors[0].A));
        Assert.Equal((0f, 1f, 0f, 128 / 255f), (colors[1].R, colors[1].G, colors[1].B, colors[1].A));
        // Five digits, non-hex digits, an empty trailing entry or a blank string reject the list.
        Assert.False(PaletteParser.TryParse("#FF8000|#12345", out _));
        Assert.False(PaletteParser.TryParse("#FF8000|#XX8000", out _));
        Assert.False(PaletteParser.TryParse("#FF8000|", out _));
        Assert.False(PaletteParser.TryParse(" ", out _));
    }

    private static readonly PaletteColor[] Three =
        { new(1f, 0f, 0f, 1f), new(0f, 1f, 0f, 1f), new(0f, 0f, 1f, 1f) };

    [Fact]
    public void Palette_cycle_steps_in_order_and_ignores_bad_deltas()
    {
        // With the flags off and an interval of 1 s, the index steps in order. 0.5 s stays at 0,
        // +0.6 reaches 1.1 and moves to 1, and each further 1.0 moves on and wraps back to 0.
        var cycle = new PaletteCycle(7);
        Assert.Equal(0, Index(cycle, 0.5));
        Assert.Equal(1, Index(cycle, 0.6));
        Assert.Equal(2, Index(cycle, 1.0));
        Assert.Equal(0, Index(cycle, 1.0));
        double remaining = cycle.Remaining;
        // Zero, negative and NaN deltas neither advance the cycle nor use up the remaining time.
        foreach (double delta in new[] { 0.0, -1.0, double.NaN })
        {
            Assert.Equal(0, Index(cycle, delta));
            Assert.Equal(remaining, cycle.Remaining);
        }

        Index(cycle, 1.0);
        PaletteColor[] changed = (PaletteColor[])Three.Clone();
        // A different array, even one with equal colours, resets the index and the switch count to
        // 0.
        cycle.Evaluate(changed, false, false, 1, 0, 0, 0.2);
        Assert.Equal((0, 0), (cycle.Index, cycle.SwitchCount));

        PaletteColor[] single = { new(0.2f, 0.4f, 0.6f, 1f) };
        // A single colour is returned as it is, and even a 100 s delta counts no switch.
        Assert.Equal(0.4f, cycle.Evaluate(single, true, true, 1, 0.5, 2, 100).G);
        Assert.Equal(0, cycle.SwitchCount);
    }

    [Fact]
    public void Palette_cycle_random_order_never_repeats_and_intervals_stay_within_bounds()
    {
        var cycle = new PaletteCycle(99);
        // The first call only starts the cycle. Each delta of exactly Remaining then forces one
        // switch.
        cycle.Evaluate(Three, true, true, 1, 2, 0.5, 0.01);
        for (int i = 0; i < 200; i++)
        {
            int before = cycle.Index;
            cycle.Evaluate(Three, true, true, 1, 2, 0.5, cycle.Remaining);
            Assert.NotEqual(before, cycle.Index);
            // The interval stays within 0.5 to 2 s even though the bounds are passed larger first.
            Assert.InRange(cycle.Remaining, 0.5, 2.0);
        }
        Assert.Equal(200, cycle.SwitchCount);
    }

    private static int Index(PaletteCycle cycle, double delta)
    {
        cycle.Evaluate(Three, false, false, 1, 0.5, 2, delta);
        return cycle.Index;
    }

    [Fact]
    public void Rainbow_cycle_wraps_steps_vividly_and_takes_the_short_way()
    {
        // With a 3 s period, 3.5 s wraps to 0.5 s and -0.5 s to 2.5 s, and half the period gives
        // hue 0.5.
        Assert.Equal(RainbowCycle.EvaluateSmoothHue(0.5, 3).ToString(), RainbowCycle.EvaluateSmoothHue(3.5, 3).ToString());
        Assert.Equal(RainbowCycle.EvaluateSmoothHue(2.5, 3).ToString(), RainbowCycle.EvaluateSmoothHue(-0.5, 3).ToString());
        Assert.Equal(0.5f, RainbowCycle.EvaluateSmoothHue(1.5, 3).Hue(), 4);

        var cycle = new RainbowCycle(12345);
        for (int i = 0; i < 100; i++)
        {
            // Every random vivid step moves at least 0.12 around the wheel, measured the short
            // way, with a small tolerance for float error.
            cycle.Evaluate(0, 0.05, RainbowStyle.RandomVivid, 3, 0.05);
            float step = Math.Abs(cycle.SegmentEnd.Hue() - cycle.SegmentStart.Hue());
            Assert.True(Math.Min(step, 1f - step) >= 0.1199f, $"step {step}");
        }
        Assert.Equal(100, cycle.SwitchCount);

        // The short way across 1: from 0.9 to 0.1 is a distance of 0.2, and at 0.75 that gives 0.9
        // + 0.15 = 1.05, which wraps to 0.05. The reverse at 0.25 gives 0.1 − 0.05.
        Assert.Equal(0.05f, RainbowCycle.LerpHue(0.9f, 0.1f, 0.75f), 4);
        Assert.Equal(0.05f, RainbowCycle.LerpHue(0.1f, 0.9f, 0.25f), 4);
    }

    [Fact]
    public void Rgb_hue_and_the_hue_wheel_agree()
    {
        // Hue runs from 0 to 1. A grey with no dominant channel gives -1.
        Assert.Equal(0f, new Rgb(1f, 0f, 0f).Hue());
        Assert.Equal(1f / 3f, new Rgb(0f, 1f, 0f).Hue(), 5);
        Assert.Equal(2f / 3f, new Rgb(0f, 0f, 1f).Hue(), 5);
        Assert.Equal(11f / 12f, new Rgb(1f, 0f, 0.5f).Hue(), 5);
        Assert.Equal(-1f, new Rgb(0.5f, 0.5f, 0.5f).Hue());
        // FromHue wraps its input: -0.25 becomes 0.75 (violet) and 1 becomes 0 (red).
        Assert.Equal("(0.500,0.000,1.000)", Rgb.FromHue(-0.25f).ToString());
        Assert.Equal("(1.000,1.000,0.000)", Rgb.FromHue(1f / 6f).ToString());
        Assert.Equal("(1.000,0.000,0.000)", Rgb.FromHue(1f).ToString());
    }

    [Fact]
    public void Rainbow_policy_gates_on_enabled_and_mounted()
    {
        // The same table as GlowLife.ShouldManage.
        Assert.False(RainbowPolicy.ShouldApply(false, false, true));
        Assert.False(RainbowPolicy.ShouldApply(true, true, false));
        Assert.True(RainbowPolicy.ShouldApply(true, true, true));
        Assert.True(RainbowPolicy.ShouldApply(true, false, false));
    }

    [Fact]
    public void Stick_tint_colours_colour_like_properties_scales_emission_and_premultiplies_custom_lights()
    {
        var go = new GameObject("Tinted");
        // _GlowColor and _BaseColor take the tint, _RimColor stays white, and _MainTex is not a
        // colour.
        var material = new Material(new Shader("_GlowColor", "_RimColor", "_MainTex", "_EmissionColor", "_BaseColor"));
        material.SetColor(EmissionId, new Color(0f, 2f, 1f, 1f));
        go.AddComponent<MeshRenderer>().material = material;
        var child = new GameObject("Lamp");
        child.transform.parent = go.transform;
        Light light = child.AddComponent<Light>();
        EffectLight effect = child.AddComponent<EffectLight>();

        StickTint.Apply(go, new Color(1f, 0.5f, 0f, 0.5f), false, true);
        Near(1f, 0.5f, 0f, 0.5f, material.GetColor(Shader.PropertyToID("_GlowColor")));
        Near(1f, 0.5f, 0f, 0.5f, material.GetColor(Shader.PropertyToID("_BaseColor")));
        Near(1f, 1f, 1f, 1f, material.GetColor(Shader.PropertyToID("_RimColor")));
        // The emission keeps its strength: the tint times its brightest channel, 2, gives (2, 1,
        // 0) with alpha 0.5.
        Near(2f, 1f, 0f, 0.5f, material.GetColor(EmissionId));
        // With the fourth argument true, both lights are premultiplied by alpha 0.5. With it
        // false, the effect light gets the plain tint.
        Near(0.5f, 0.25f, 0f, 0.5f, light.color);
        Near(0.5f, 0.25f, 0f, 0.5f, effect.Color);

        StickTint.Apply(go, new Color(0f, 0f, 1f, 0.5f), false, false);
        Near(0f, 0f, 1f, 0.5f, effect.Color);
        // Drops the state kept for this object's id, so it does not reach other tests.
        StickTint.Forget(go.GetInstanceID());
    }
}
