using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GlowStickOnBodyRestored;

/// <summary>
/// Per-stick baseline lifetimes and once-applied flags, plus counters for a single diagnostic line
/// per second shared by all sticks.
/// </summary>
internal static class GlowLifeRegistry
{
    private static readonly Dictionary<int, float> BaselineLife = new();
    private static readonly HashSet<int> MultiplierApplied = new();

    private static float _nextReport;
    private static float _lastLife = -1f;
    private static int _targets;
    private static int _permanentTargets;
    private static int _mountedTargets;
    private static int _revives;

    public static float Baseline(int instanceId, float current)
    {
        // Once a positive baseline is stored it stays until Forget or Clear.
        if (BaselineLife.TryGetValue(instanceId, out float baseline) && baseline > 0f)
        {
            return baseline;
        }

        // A non-positive value is returned but not stored, so a later positive read can still
        // become the baseline.
        if (current > 0f)
        {
            BaselineLife[instanceId] = current;
            return current;
        }

        return current;
    }

    /// <summary>
    /// True only on the first call for an ID. The target argument does not affect the result.
    /// </summary>
    public static bool ShouldApplyOnce(int instanceId, float target)
    {
        if (MultiplierApplied.Contains(instanceId))
        {
            return false;
        }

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
        _lastLife = -1f;
        _targets = 0;
        _permanentTargets = 0;
        _mountedTargets = 0;
        _revives = 0;
    }

    /// <summary>
    /// Called every frame for every managed stick, so the counters sum across sticks until the
    /// one-second window passes. _lastLife only follows sticks in FadeIn or One.
    /// </summary>
    public static void Report(GlowstickInstance instance, bool permanent, bool mounted, float lifeTime, bool revived)
    {
        _targets++;
        if (permanent)
        {
            _permanentTargets++;
        }
        if (mounted)
        {
            _mountedTargets++;
        }
        if (revived)
        {
            _revives++;
        }

        int state = (int)instance.m_state;
        if (state == GlowLife.StateOne || state == GlowLife.StateFadeIn)
        {
            _lastLife = lifeTime;
        }

        float now = Time.time;
        // _nextReport starts at 0, so the first call after load reports immediately.
        if (now < _nextReport)
        {
            return;
        }

        _nextReport = now + 1f;

        if (!ModConfig.Diag.Value)
        {
            // _revives is not reset here, so the next logged line counts revives since the last
            // logged line.
            _targets = 0;
            _permanentTargets = 0;
            _mountedTargets = 0;
            return;
        }

        // permanent, mounted and state describe only the stick whose call crossed the window, not
        // an aggregate.
        EntryPoint.Logger?.LogInfo(string.Format(CultureInfo.InvariantCulture,
            "[GSOB-Life] permanent={0} mounted={1} state={2} life={3:0.###} targets={4} permanentTargets={5} mountedTargets={6} revives={7} multiplier={8}",
            permanent, mounted, state, _lastLife, _targets,
            _permanentTargets, _mountedTargets, _revives, ModConfig.LifeMultiplier.Value));

        _targets = 0;
        _permanentTargets = 0;
        _mountedTargets = 0;
        _revives = 0;
    }
}
