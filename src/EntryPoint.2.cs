using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace GlowStickOnBodyRestored;

/// <summary>
/// Plugin metadata. PluginGuid is also used as the Harmony ID below.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class EntryPoint : BasePlugin
{
    public const string PluginGuid = "SelroTra.GlowStickOnBodyRestored";
    public const string PluginName = "GlowStickOnBody Restored";
    public const string PluginVersion = "1.2.0";

    internal static BepInEx.Logging.ManualLogSource Logger = null!;

    public override void Load()
    {
        // Set first so that EntryPoint.Logger exists before any patched Update reports through it.
        Logger = Log;
        ModConfig.Init(Config);

        var harmony = new Harmony(PluginGuid);
        // Applies every [HarmonyPatch] class in this assembly. That includes three separate
        // Postfixes on GlowstickInstance.Update.
        harmony.PatchAll(typeof(EntryPoint).Assembly);

        Log.LogInfo("[GSOB-Restored] 加载成功，荧光棒随身挂载已就绪");

        // Startup summary of the rainbow and lifetime options, read once at load.
        Log.LogInfo(string.Concat(
            "[GSOB-Rainbow] 彩虹变色默认开启（config 可关）：",
            $"启用={ModConfig.Enabled.Value} 风格={ModConfig.Style.Value}",
            $" 周期={ModConfig.PeriodSeconds.Value}s 间隔={ModConfig.RandomIntervalSeconds.Value}s",
            $" 材质同步={ModConfig.SyncBodyMaterial.Value} 仅挂身={ModConfig.OnlyMounted.Value}"));

        Log.LogInfo(string.Concat(
            "[GSOB-Life] 寿命策略：永久发光=",
            ModConfig.Permanent.Value.ToString(),
            $" 倍率={ModConfig.LifeMultiplier.Value} 仅挂身={ModConfig.PermanentMountedOnly.Value}"));
    }
}
