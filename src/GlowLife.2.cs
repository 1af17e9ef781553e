using UnityEngine;

namespace GlowStickOnBodyRestored;

/// <summary>
/// Pure decision helpers with no Unity state. The State constants are compared with (int)eFadeState
/// casts, so they must match that enum's numeric values.
/// </summary>
internal static class GlowLife
{
    public const int StateZero = 0;
    public const int StateFadeIn = 1;
    public const int StateOne = 2;
    public const int StateFadeOut = 3;
    public const int StateDone = 4;

    public const float MinMultiplier = 0.1f;

    public static bool ShouldManage(bool enabled, bool onlyMounted, bool isMounted)
    {
        // Only false when disabled, or when onlyMounted is set and the stick is not mounted.
        return enabled && !(onlyMounted && !isMounted);
    }

    public static bool IsSuperseded(bool exists, bool valid)
    {
        // A stick missing from the table is never superseded; only an entry present with false is.
        return exists && !valid;
    }

    public static GlowAction Decide(bool manage, bool superseded, int stateValue)
    {
        if (!manage || superseded)
        {
            return GlowAction.None;
        }

        // FadeOut and Done are pulled back to full glow. FadeIn and One only need keeping. Zero
        // and unknown values are left alone.
        if (stateValue == StateFadeOut || stateValue == StateDone)
        {
            return GlowAction.Revive;
        }

        if (stateValue == StateOne || stateValue == StateFadeIn)
        {
            return GlowAction.KeepAlive;
        }

        return GlowAction.None;
    }

    public static float ClampMultiplier(float value)
    {
        // For example, 0.05 gives 0.1, 2 stays 2, and NaN gives 1.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 1f;
        }

        return value < MinMultiplier ? MinMultiplier : value;
    }

    /// <summary>
    /// For example, baseline 60 with multiplier 2 gives 120. Baseline 0 with current 30 and
    /// multiplier 0.05 gives 3. If both are unusable, current is returned unchanged.
    /// </summary>
    public static float TargetLifeTime(float baseline, float current, float multiplier)
    {
        float baselineResolved = baseline > 0f && !float.IsNaN(baseline) && !float.IsInfinity(baseline)
            ? baseline
            : current;

        if (baselineResolved <= 0f || float.IsNaN(baselineResolved) || float.IsInfinity(baselineResolved))
        {
            return current;
        }

        return baselineResolved * ClampMultiplier(multiplier);
    }
}
