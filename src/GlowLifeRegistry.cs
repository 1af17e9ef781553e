/*
 * Per-instance memory for the lifetime patch, plus a diagnostic line printed at most once per
 * second. The patch asks Baseline for the first positive lifetime seen for a stick, so repeated
 * multiplying does not compound. It uses ShouldApplyOnce to scale unmanaged sticks a single time
 * and calls Report on every frame. Despawn and level resets drop the entries through Forget and
 * Clear.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GlowStickOnBodyRestored;

/// <summary>逐实例倍率应用 + 1 Hz 诊断。基线在第一次看到实例时按当前值记住。</summary>
internal static class GlowLifeRegistry
{
    private static readonly Dictionary<int, float> BaselineLife = new();
    private static readonly HashSet<int> MultiplierApplied = new();
    private static float _nextReport;
    // 诊断计数器（每秒清零）
    private static int _targets, _permanentTargets, _mountedTargets, _revives;
    private static float _lastLife = -1f;

    public static float Baseline(int instanceId, float current)
    {
        // Only a positive value is remembered. Example: the first call with 60 stores 60; after
        // the patch writes 120, later calls still return 60, so the target stays 120 instead of
        // growing to 240.
        if (BaselineLife.TryGetValue(instanceId, out var b) && b > 0f) return b;
        if (current > 0f) BaselineLife[instanceId] = current;
        return current;
    }

    public static bool ShouldApplyOnce(int instanceId, float target)
    {
        // Returns true only on the first call for an instance id, until Forget or Clear removes it
        // again.
        if (MultiplierApplied.Contains(instanceId)) return false;
        MultiplierApplied.Add(instanceId);
        return true;
    }

    public static void Forget(int instanceId)
    {
        BaselineLife.Remove(instanceId);
        MultiplierApplied.Remove(instanceId);
    }

    public static void Clear()
    {
        BaselineLife.Clear();
        MultiplierApplied.Clear();
        _targets = _permanentTargets = _mountedTargets = _revives = 0;
        _lastLife = -1f;
    }

    public static void Report(GlowstickInstance instance, bool permanent, bool mounted, float lifeTime, bool revived)
    {
        _targets++;
        if (permanent) _permanentTargets++;
        if (mounted) _mountedTargets++;
        if (revived) _revives++;
        int state = (int)instance.m_state;
        // The printed life is the lifetime from the most recent stick seen in FadeIn or One, not a
        // total over all sticks.
        if (state == GlowLife.StateOne || state == GlowLife.StateFadeIn) _lastLife = lifeTime;
        float now = Time.time;
        // Target counts add up across all sticks until the one-second gate opens. With diagnostics
        // off, the target counts are dropped instead of printed.
        if (now < _nextReport) return;
        _nextReport = now + 1f;
        if (!ModConfig.Diag.Value)
        {
            _targets = _permanentTargets = _mountedTargets = 0;
            return;
        }
        // 每秒一行
        EntryPoint.Logger?.LogInfo(
            string.Format(CultureInfo.InvariantCulture,
            "[GSOB-Life] permanent={0} mounted={1} state={2} life={3:0.###}" +
            " targets={4} permanentTargets={5} mountedTargets={6}" +
            " revives={7} multiplier={8}",
            permanent, mounted, state, _lastLife, _targets, _permanentTargets, _mountedTargets,
            _revives, ModConfig.LifeMultiplier.Value));
        _targets = _permanentTargets = _mountedTargets = 0;
        _revives = 0;
    }
}
