/*
 * Pure decision helpers for glow stick lifetime, with no state of their own. The Update patches
 * feed them config flags, registry lookups and the instance state number. The patches then act on
 * the returned Revive, KeepAlive or None choice and on the computed lifetime.
 */
namespace GlowStickOnBodyRestored;

/// <summary>
/// 荧光棒发光时长策略（纯逻辑）。
/// 原版 GlowstickInstance 的状态机：Zero → FadeIn → One → FadeOut → Done。
/// </summary>
internal static class GlowLife
{
    // GlowstickInstance.eFadeState
    public const int StateZero = 0, StateFadeIn = 1, StateOne = 2, StateFadeOut = 3, StateDone = 4;

    /// <summary>倍率下限：防止寿命为 0 或负。</summary>
    public const float MinMultiplier = 0.1f;

    /// <summary>本实例是否归本模组管（永久发光）。</summary>
    public static bool ShouldManage(bool enabled, bool onlyMounted, bool isMounted) =>
        enabled && (!onlyMounted || isMounted);

    /// <summary>记录存在但判定失效，即已被新棒顶替的旧棒。</summary>
    public static bool IsSuperseded(bool exists, bool valid) => exists && !valid;

    /// <summary>根据闸门与当前状态决定动作：FadeOut/Done 复活，FadeIn/One 保持。</summary>
    public static GlowAction Decide(bool manage, bool superseded, int stateValue)
    {
        if (!manage || superseded) return GlowAction.None;
        // Example: a managed stick that is not superseded gives Revive at state 4 (Done) and
        // KeepAlive at state 2 (One), while state 0 (Zero) falls through to None.
        if (stateValue == StateFadeOut || stateValue == StateDone) return GlowAction.Revive;
        if (stateValue == StateOne || stateValue == StateFadeIn) return GlowAction.KeepAlive;
        return GlowAction.None;
    }

    public static float ClampMultiplier(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return 1f;
        return value < MinMultiplier ? MinMultiplier : value;
    }

    /// <summary>
    /// 计算目标 s_lightLifeTime。baseline 是原版值；baseline 无效时退到 current。
    /// </summary>
    public static float TargetLifeTime(float baseline, float current, float multiplier)
    {
        // Example: baseline 60 with multiplier 2 gives 120, and baseline 0 with current 30 uses 30
        // as the basis. A multiplier of 0.05 is raised to 0.1, and a NaN multiplier becomes 1.
        float basis = baseline > 0f && !float.IsNaN(baseline) && !float.IsInfinity(baseline) ? baseline : current;
        if (basis <= 0f || float.IsNaN(basis) || float.IsInfinity(basis)) return current;
        return basis * ClampMultiplier(multiplier);
    }
}
