using BepInEx.Configuration;

namespace GlowStickOnBodyRestored;

/// <summary>
/// Every entry is bound in Init. Reading any Value before Init runs throws, because the fields
/// start as null.
/// </summary>
internal static class ModConfig
{
    public const string Section = "彩虹变色";
    public const string LifeSection = "荧光棒寿命";

    public static ConfigEntry<bool> Enabled = null!;
    public static ConfigEntry<string> Style = null!;
    public static ConfigEntry<float> PeriodSeconds = null!;
    public static ConfigEntry<float> RandomIntervalSeconds = null!;
    public static ConfigEntry<bool> SyncBodyMaterial = null!;
    public static ConfigEntry<bool> OnlyMounted = null!;
    public static ConfigEntry<bool> Diag = null!;

    public static ConfigEntry<bool> Permanent = null!;
    public static ConfigEntry<bool> PermanentMountedOnly = null!;
    public static ConfigEntry<float> LifeMultiplier = null!;

    public static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind(Section, "启用彩虹变色", true,
            "总开关。开启后荧光棒的颜色会循环变化（默认开启）；设为 false 即完全恢复原版颜色。");
        // Stored as free text and turned into a style only through RainbowSettings.ParseStyle in
        // Snapshot.
        Style = cfg.Bind(Section, "变色风格", "平滑色相环",
            "平滑色相环 = 连续走完一整圈彩虹；随机艳色过渡 = 参考 Rainbow_Scouts：每隔一段时间随机一个鲜艳目标色并平滑过渡过去。");
        PeriodSeconds = cfg.Bind(Section, "色相循环周期（秒）", 3.0f,
            "平滑色相环走完整圈彩虹所需秒数（默认 3.0）。数值越小变色越快。");
        RandomIntervalSeconds = cfg.Bind(Section, "随机换色间隔（秒）", 1.0f,
            "随机艳色过渡风格的换色间隔秒数（默认 1.0，与 Rainbow_Scouts 一致）。");
        SyncBodyMaterial = cfg.Bind(Section, "棒体材质同步变色", true,
            "true = 荧光棒本体材质（含自发光）一起变彩；false = 只变光源颜色，模型保持原色。");
        OnlyMounted = cfg.Bind(Section, "仅对挂身的荧光棒生效", false,
            "false（默认）= 所有荧光棒都变彩，含投掷落地与手持；true = 只给挂在身上的荧光棒变彩。");
        Diag = cfg.Bind(Section, "输出诊断日志", false,
            "true = 每秒打印一次当前颜色与命中数量（[GSOB-Rainbow] 行），用于排查与会话取证。");

        Permanent = cfg.Bind(LifeSection, "荧光棒永久发光", true,
            "开启后荧光棒不会随时间长灭、也不会消失（默认开启）；关闭则回到原版寿命。换新棒时旧棒仍会正常让位淡出。");
        // Clamped by GlowLife.ClampMultiplier: values below 0.1 become 0.1, and NaN or infinity
        // become 1. Patches also compare it to exactly 1f to skip lifetime work.
        LifeMultiplier = cfg.Bind(LifeSection, "寿命倍率", 1f,
            "只在「荧光棒永久发光=false」时决定寿命长短：1.0 = 原版，2.0 = 双倍，0.1 = 最短；低于 0.1 会被夹到 0.1。");
        // Tested through GlowLife.ShouldManage. With true, only sticks tracked in
        // StickManager.IsLocalStick count as managed.
        PermanentMountedOnly = cfg.Bind(LifeSection, "永久发光仅限挂身的荧光棒", false,
            "false（默认）= 所有荧光棒都永久；true = 只有挂在身上那支永久，投掷到地上的照常熄灭。");
    }

    /// <summary>
    /// Built fresh on every call, once per stick per frame, so config edits take effect on the next
    /// frame. SyncBodyMaterial and Diag are not copied; callers read them directly.
    /// </summary>
    public static RainbowSettings Snapshot() => new()
    {
        Enabled = Enabled.Value,
        Style = RainbowSettings.ParseStyle(Style.Value),
        PeriodSeconds = PeriodSeconds.Value,
        IntervalSeconds = RandomIntervalSeconds.Value,
        OnlyMounted = OnlyMounted.Value,
    };
}
