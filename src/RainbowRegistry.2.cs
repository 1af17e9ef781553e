using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GlowStickOnBodyRestored;

/// <summary>
/// One RainbowCycle per instance ID, created on first use and kept until Forget or Clear.
/// </summary>
internal static class RainbowRegistry
{
    private static readonly Dictionary<int, RainbowCycle> Cycles = new();

    private static float _nextReport;
    private static float _lastHue = -1f;
    private static int _targets;
    private static int _mountedTargets;

    public static RainbowCycle Get(int instanceId)
    {
        if (!Cycles.TryGetValue(instanceId, out RainbowCycle cycle))
        {
            // The 64-bit product is truncated to uint so different IDs start from different seeds,
            // and "| 1" makes the seed odd and never zero. For example, ID 2 gives 5308871522,
            // which becomes 1013904226 and then 1013904227.
            cycle = new RainbowCycle((uint)(instanceId * 2654435761L) | 1u);
            Cycles[instanceId] = cycle;
        }

        return cycle;
    }

    public static void Forget(int instanceId)
    {
        Cycles.Remove(instanceId);
    }

    public static void Clear()
    {
        Cycles.Clear();
        _lastHue = -1f;
        _targets = 0;
        _mountedTargets = 0;
    }

    /// <summary>
    /// Counters sum every call within the one-second window. With Diag off they are reset without
    /// logging.
    /// </summary>
    public static void Report(RainbowCycle cycle, Color color, bool mounted)
    {
        _targets++;
        if (mounted)
        {
            _mountedTargets++;
        }

        float now = Time.time;
        if (now < _nextReport)
        {
            return;
        }

        _nextReport = now + 1f;

        if (!ModConfig.Diag.Value)
        {
            _targets = 0;
            _mountedTargets = 0;
            return;
        }

        float hue = cycle.CurrentHue;
        // changed is true on the first logged line after load or Clear, and afterwards when the
        // hue moved more than 0.0005 since the last logged line.
        bool changed = _lastHue < 0f || Math.Abs(hue - _lastHue) > 0.0005f;
        _lastHue = hue;

        EntryPoint.Logger?.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "[GSOB-Rainbow] hue={0:0.000} rgb=({1:0.000},{2:0.000},{3:0.000}) changed={4} targets={5} mounted={6} style={7} onlyMounted={8}",
            hue, color.r, color.g, color.b, changed, _targets, _mountedTargets,
            ModConfig.Style.Value, ModConfig.OnlyMounted.Value));

        _targets = 0;
        _mountedTargets = 0;
    }
}
