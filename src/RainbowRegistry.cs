/*
 * Keeps one rainbow cycle and one palette cycle per glow stick, created on first request and keyed
 * by GameObject instance id, so each stick changes colour on its own schedule. Update hooks call
 * Get or CustomColor every frame and then call Report. Report counts hits and, at most once per
 * second with diagnostics on, logs the current hue, colour and counts. Despawn and level changes
 * remove entries through Forget and Clear.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GlowStickOnBodyRestored;

/// <summary>逐实例的色环。每棒独立状态。</summary>
internal static class RainbowRegistry
{
    private static readonly Dictionary<int, RainbowCycle> Cycles = new();
    private static readonly Dictionary<int, PaletteCycle> PaletteCycles = new();
    private static float _nextReport;
    private static float _lastHue = -1f;  // 诊断：相邻两次 1 Hz 采样之间色相变了才记「changed=True」
    private static int _targets, _mountedTargets;

    public static UnityEngine.Color LightColor(UnityEngine.Color color)
    {
        PaletteColor light = new PaletteColor(color.r, color.g, color.b, color.a).LightColor();
        return new UnityEngine.Color(light.R, light.G, light.B, light.A);
    }

    /// <summary>
    /// Palette, order and interval settings are read fresh on each call, and PaletteCycle restarts
    /// itself when any of them changes.
    /// </summary>
    public static UnityEngine.Color CustomColor(int instanceId, float deltaTime)
    {
        if (!PaletteCycles.TryGetValue(instanceId, out PaletteCycle cycle))
        {
            // The id is multiplied in unchecked 32-bit arithmetic and ORed with 1. This gives a
            // fixed odd seed per id, so the same stick replays the same random sequence.
            cycle = new PaletteCycle(unchecked((uint)(instanceId * -1640531535) | 1));  // 用 instanceId 派生种子
            PaletteCycles[instanceId] = cycle;
        }
        PaletteColor color = cycle.Evaluate(ModConfig.GetPalette(), ModConfig.PaletteRandomOrder.Value,
            ModConfig.PaletteRandomInterval.Value, ModConfig.PaletteFixedSeconds.Value,
            ModConfig.PaletteMinSeconds.Value, ModConfig.PaletteMaxSeconds.Value, deltaTime);
        return new UnityEngine.Color(color.R, color.G, color.B, color.A);
    }

    public static RainbowCycle Get(int instanceId)
    {
        if (!Cycles.TryGetValue(instanceId, out var c))   // 延迟创建；key 为 GameObject 实例 ID
        {
            // Multiplying as a long and casting to uint keeps the low 32 bits, and the OR with 1
            // keeps the seed nonzero.
            c = new RainbowCycle(unchecked((uint)(instanceId * 2654435761L)) | 1u);  // 不碰全局 RNG
            Cycles[instanceId] = c;
        }
        return c;
    }

    public static void Forget(int instanceId)
    {
        Cycles.Remove(instanceId);
        PaletteCycles.Remove(instanceId);
    }

    public static void Clear()
    {
        Cycles.Clear();
        PaletteCycles.Clear();
        _targets = _mountedTargets = 0;
        _lastHue = -1f;
    }

    public static void Report(RainbowCycle cycle, UnityEngine.Color color, bool mounted)
    {
        _targets++;
        if (mounted) _mountedTargets++;
        float now = Time.time;
        if (now < _nextReport) return;
        _nextReport = now + 1f;
        // With diagnostics off, the counters are reset without logging, and _lastHue keeps its
        // previous sample.
        if (!ModConfig.Diag.Value) { _targets = _mountedTargets = 0; return; }
        // 自定义色组时由实际 R/G/B 求色相，否则取色环当前色相，对比上一次采样
        float hue = ModConfig.UseCustomPalette
            ? new Rgb(color.r, color.g, color.b).Hue()
            : cycle.CurrentHue;
        // The first sample after Clear always reports changed; later samples need a hue difference
        // above 0.0005.
        bool changed = _lastHue < 0f || System.Math.Abs(hue - _lastHue) > 5e-4f;
        _lastHue = hue;
        EntryPoint.Logger?.LogInfo(
            string.Format(CultureInfo.InvariantCulture,
            "[GSOB-Rainbow] hue={0:0.000} rgb=({1:0.000},{2:0.000},{3:0.000}) changed={4} targets={5} mounted={6} style={7} onlyMounted={8}",
            hue, color.r, color.g, color.b, changed, _targets, _mountedTargets,
            ModConfig.Style.Value, ModConfig.OnlyMounted.Value));
        _targets = _mountedTargets = 0;
    }
}
