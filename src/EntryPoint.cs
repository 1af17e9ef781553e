/*
 * Wires the mod into the game. On load it publishes the plugin log to the other classes and binds
 * the config entries. It then applies every Harmony patch found in this assembly and logs the
 * active rainbow and lifetime settings.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace GlowStickOnBodyRestored;

/// <summary>A plugin that allows players to have glow sticks always on them</summary>
[BepInPlugin("SelroTra.GlowStickOnBodyRestored", "GlowStickOnBody Restored", "1.2.1")]
public class EntryPoint : BasePlugin
{
    internal static ManualLogSource Logger;

    public override void Load()
    {
        Logger = Log;
        // Config must be bound before PatchAll, because the patched Update hooks read ModConfig
        // entries and would hit null fields if they ran first.
        ModConfig.Init(Config);
        new Harmony("SelroTra.GlowStickOnBodyRestored").PatchAll(typeof(EntryPoint).Assembly);
        Log.LogInfo("[GSOB-Restored] 加载成功，荧光棒随身挂载已就绪");
        Log.LogInfo($"[GSOB-Rainbow] 彩虹变色默认开启（config 可关）：" +
                    $"启用={ModConfig.Enabled.Value} 风格={ModConfig.Style.Value}" +
                    $" 周期={ModConfig.PeriodSeconds.Value}s 间隔={ModConfig.RandomIntervalSeconds.Value}s" +
                    $" 材质同步={ModConfig.SyncBodyMaterial.Value} 仅挂身={ModConfig.OnlyMounted.Value}");
        Log.LogInfo($"[GSOB-Life] 寿命策略：永久发光={ModConfig.Permanent.Value}" +
                    $" 倍率={ModConfig.LifeMultiplier.Value} 仅挂身={ModConfig.PermanentMountedOnly.Value}");
    }
}
