/*
 * Harmony hooks that make up the mod's behaviour. Pressing fire with a glow stick makes a fake
 * throw that spawns a stick at a hidden marker position. The spawn hook recognises that position
 * and hands the item to StickManager, whose IsLocalStick and IsValidStick maps the Update hooks
 * read to size, fade, recycle and place the light. Further GlowstickInstance.Update postfixes
 * apply permanent glow or scaled lifetime and the rainbow or palette colours. Despawn and
 * game-state hooks drop per-instance entries from the registries, all keyed by GameObject instance
 * id.
 */
using Player;
using HarmonyLib;
using UnityEngine;
using Agents;
using GameData;

namespace GlowStickOnBodyRestored;

internal static class Patches
{
    /// <summary>
    /// Hidden spawn marker. Patch_OnItemSpawn matches these exact coordinates.
    /// </summary>
    private static readonly Vector3 MarkerPos = new Vector3(0f, -2000f, 0f);

    /// <summary>
    /// ThrowingWeapon 是所有投掷武器的基类，按物品名判断是否为荧光棒后做假投掷。
    /// </summary>
    [HarmonyPatch(typeof(ThrowingWeapon), nameof(ThrowingWeapon.Update))]
    internal static class Patch_OnThrowingWeaponUpdate
    {
        static void Postfix(ThrowingWeapon __instance)
        {
            // Only a ready weapon with no throw in progress reacts. Setting m_hasThrown below
            // makes this check return early on later frames.
            if (!__instance.m_ready || __instance.m_inThrowCharge || __instance.m_inThrowRelease || __instance.m_hasThrown)
            { return; }
            if (!__instance.IsEnabled || __instance.Owner == null || __instance.FireButtonPressed || !__instance.CanWield)
            { return; }
            if (!InputMapper.GetButtonDown(InputAction.Fire, __instance.Owner.InputFilter))
            { return; }
            // Any item whose data block name contains the text is handled; other throwables keep
            // their normal behaviour.
            if (!__instance.ItemDataBlock.name.Contains("GlowStick"))
            { return; }

            FakeThrow(__instance);
            __instance.m_hasThrown = true;
        }

        private static void FakeThrow(ThrowingWeapon glowstick)
        {
            glowstick.Sound.Post(AK.EVENTS.GLOWSTICKBOUNCE, glowstick.transform.position);   // 投掷音效
            PlayerBackpackManager.LocalBackpack.AmmoStorage.UpdateBulletsInPack(AmmoType.Throwable, -1);　　// 弹药栏弹药计数
            uint itemId = glowstick.ItemDataBlock.persistentID;
            pItemData itemData = new pItemData { itemID_gearCRC = itemId };
            // Spawns the item in Attached mode at MarkerPos with zero velocity, since the
            // direction is multiplied by 0. Patch_OnItemSpawn picks the item out by that exact
            // position.
            ItemReplicationManager.ThrowItem(     // 发送给服务器进行网络同步
                itemData,
                null,
                ItemMode.Attached,
                MarkerPos,
                glowstick.transform.rotation,
                glowstick.Owner.FPSCamera.CameraRayDir * 0f,
                MarkerPos,
                glowstick.Owner.CourseNode,
                glowstick.Owner
            );
            // Puts the weapon into a wait-for-ready state ending 0.5 s of Clock time later, hides
            // the held item and sends a throw status through the owner's sync.
            glowstick.m_ready = false;
            glowstick.m_waitingForReady = true;
            glowstick.m_gotoReadyTimer = Clock.Time + 0.5f;
            glowstick.Owner.FPItemHolder.ItemHiddenTrigger = true;
            glowstick.Owner.Sync.SendThrowStatus(pPlayerThrowStatus.StatusEnum.Throw, false);
        }
    }

    /// <summary>
    /// 在约定的隐藏位置生成的荧光棒实例交给 StickManager 挂载，位置控制在下一个 Patch 中进行
    /// </summary>
    [HarmonyPatch(typeof(ItemReplicationManager), nameof(ItemReplicationManager.OnItemSpawn))]
    internal static class Patch_OnItemSpawn
    {
        static void Postfix(ItemReplicationManager __instance, pItemSpawnData spawnData, ItemReplicator replicator)
        {
            // Both the object name and all three marker coordinates must match, so glow sticks
            // spawned anywhere else are left alone.
            if (replicator.Item.gameObject.name.Contains("Consumable_GlowStick_Instance") && spawnData.position.x == MarkerPos.x && spawnData.position.y == MarkerPos.y && spawnData.position.z == MarkerPos.z)
            {
                StickManager.SetParent(replicator.Item);
            }
        }
    }



    /// <summary>
    /// 挂身荧光棒的发光范围、淡出、回收与跟随位置控制。
    /// </summary>
    [HarmonyPatch(typeof(GlowstickInstance), nameof(GlowstickInstance.Update))]
    internal static class Patch_Update
    {
        static void Postfix(GlowstickInstance __instance)
        {
            // Sticks that StickManager does not track return at once. Only sticks spawned through
            // the fake throw are sized, faded, recycled or moved here.
            int id = __instance.transform.gameObject.GetInstanceID();
            if (!StickManager.IsLocalStick.ContainsKey(id))
            {
                return;
            }
            PlayerAgent owner = __instance.Owner;
            UnityEngine.GameObject gameObject = __instance.transform.gameObject;
            // FadeIn with progression 0 is treated as the stick's first frame, so the halving and
            // the range boost happen then. The range is four times the base when the stored
            // IsLocalStick value is true, and twice the base otherwise.
            if (__instance.m_state == GlowstickInstance.eFadeState.FadeIn && __instance.m_progression == 0f)
            {
                __instance.s_lightLifeTime *= 0.5f;     // 降低发光时间
                __instance.m_light.Range = __instance.s_lightRange * (StickManager.IsLocalStick[id] ? 4f : 2f);    // 增加发光范围，自己的发光更大，立即生效
            }
            // A stick no longer marked valid is pushed from full glow into FadeOut, starting at
            // progression 1 with speed one third, so it dims instead of vanishing.
            if (!StickManager.IsValidStick[id] && __instance.m_state == GlowstickInstance.eFadeState.One)
            {
                __instance.m_progression = 1f;
                __instance.m_progressionSpeed = 1f / 3f;
                __instance.m_state = GlowstickInstance.eFadeState.FadeOut;
            }
            // At Done, a tracked stick either returns to full glow or is detached and parked. It
            // returns to full glow when permanent glow manages it and it has not been superseded.
            if (__instance.m_state == GlowstickInstance.eFadeState.Done)
            {
                // 被顶替的旧棒不复活，照常回收
                bool superseded = GlowLife.IsSuperseded(
                    StickManager.IsValidStick.TryGetValue(id, out bool v), v);

                if (GlowLife.Decide(
                        GlowLife.ShouldManage(ModConfig.Permanent.Value,
                                              ModConfig.PermanentMountedOnly.Value,
                                              StickManager.IsLocalStick[id]),
                        superseded, (int)__instance.m_state) == GlowAction.Revive)
                {
                    __instance.m_state = GlowstickInstance.eFadeState.One;
                    __instance.m_progression = 1f;
                }
                else
                {
                    // Parking at MarkerPos hides a finished stick without destroying it. The
                    // return keeps the follow step below from pulling the light back beside the
                    // player.
                    gameObject.transform.parent = null;        // 脱离挂载点
                    __instance.m_light.transform.position = MarkerPos;      // 位置复位
                    gameObject.transform.localPosition = MarkerPos;
                    return;     // 跳过自身位置更新
                }
            }
            // Only the light transform is moved, to a point offset from the first-person camera.
            // Example: a camera 1.8 above the feet gives a height of 1.0, which is kept; a camera
            // 0.9 above the feet gives 0.1, which is raised to 0.2.
            if (StickManager.IsLocalStick[id] && owner.IsLocallyOwned)
            {
                Vector3 localPos = owner.FPSCamera.Position;      // 世界坐标
                localPos.y -= 0.8f;        // 向下偏移
                localPos += owner.FPSCamera.FlatForward.normalized * -0.3f;     //  向后偏移
                localPos += owner.FPSCamera.FlatRight.normalized * 0.4f;     // 向右偏移
                // 不能低于脚部
                if (localPos.y < owner.Position.y + 0.2f)
                {
                    localPos.y = owner.Position.y + 0.2f;
                }
                __instance.m_light.transform.position = localPos;
            }
        }
    }

    /// <summary>判断清除材质残留</summary>
    [HarmonyPatch(typeof(GlowstickInstance), nameof(GlowstickInstance.OnDespawn))]
    internal static class Patch_OnDespawn
    {
        static void Postfix(GlowstickInstance __instance)
        {
            int key = __instance.transform.gameObject.GetInstanceID();
            if (StickManager.IsLocalStick.ContainsKey(key))
            {
                StickManager.IsLocalStick.Remove(key);
                StickManager.IsValidStick.Remove(key);
            }
            // These removals run for every despawned id, because rainbow, lifetime and tint
            // entries are also created for sticks that StickManager never tracked.
            RainbowRegistry.Forget(key);
            GlowLifeRegistry.Forget(key);
            StickTint.Forget(key);
        }
    }

    /// <summary>
    /// 监听游戏状态改变，关卡刷新时清除残留数据
    /// </summary>
    [HarmonyPatch(typeof(GameStateManager), "DoChangeState")]
    internal static class Patch_DoChangeState
    {
        static void Postfix(GameStateManager __instance, eGameStateName nextState)
        {
            int stateValue = (int)nextState;
            // States 10 and 11 wipe all per-instance maps and counters, so ids from an earlier
            // level cannot carry baselines, colours or valid flags into the next one.
            if (stateValue == 10 || stateValue == 11)
            {
                StickManager.IsLocalStick.Clear();
                StickManager.IsValidStick.Clear();
                RainbowRegistry.Clear();
                GlowLifeRegistry.Clear();
                StickTint.Clear();
            }
            // State 10 both clears the maps and plays the sound, which is posted far below the
            // origin.
            if (stateValue == 7 || stateValue == 10)
            {
                CellSound.Post(AK.EVENTS.GLOWSTICKBOUNCE, Vector3.zero - Vector3.up * 100f);     // 游戏开始与游戏结束时播放
            }
        }
    }

    /// <summary>
    /// 永久发光 / 按倍率缩放寿命。
    /// </summary>
    [HarmonyPatch(typeof(GlowstickInstance), nameof(GlowstickInstance.Update))]
    internal static class Patch_PermanentGlow
    {
        static void Postfix(GlowstickInstance __instance)
        {
            // With permanent glow off and a multiplier of exactly 1, the game's own lifetime logic
            // runs untouched for every stick.
            if (!ModConfig.Permanent.Value && ModConfig.LifeMultiplier.Value == 1f) return;
            UnityEngine.GameObject go;
            // An exception while reading the transform skips this stick for the frame.
            try { go = __instance.transform.gameObject; } catch { return; }
            if (go == null) return;
            int id = go.GetInstanceID();

            bool isMine = StickManager.IsLocalStick.ContainsKey(id);
            // Here isMine is key presence, not the stored value, so any stick spawned through the
            // fake throw counts as mounted for PermanentMountedOnly.
            bool manage = GlowLife.ShouldManage(ModConfig.Permanent.Value,
                                                ModConfig.PermanentMountedOnly.Value, isMine);
            // 「存在但判定失效」= 已被顶替的旧棒
            bool superseded = GlowLife.IsSuperseded(
                StickManager.IsValidStick.TryGetValue(id, out bool v), v);

            // 不归管且倍率为 1 → 不动原版
            if (!manage && ModConfig.LifeMultiplier.Value == 1f) return;

            // ① 先算目标寿命
            float current = __instance.s_lightLifeTime;
            float target = GlowLife.TargetLifeTime(
                GlowLifeRegistry.Baseline(id, current), current, ModConfig.LifeMultiplier.Value);
            // 顺序必须是 先 Baseline(id, current) 再写——否则基线会被乘过的值覆盖
            bool apply = manage && !superseded;
            // Managed sticks have the target rewritten every frame. Other sticks, including
            // superseded ones, are scaled once on first sight, so the multiplier still reaches
            // thrown sticks when permanent glow is limited to mounted ones.
            if (apply) __instance.s_lightLifeTime = target;
            else if (GlowLifeRegistry.ShouldApplyOnce(id, target))
                __instance.s_lightLifeTime = target;   // 非归管实例只乘一次

            // ② 复活
            bool revived = false;
            // Decide is given apply, so only sticks that are managed and not superseded are
            // revived from FadeOut or Done to full glow at progression 1.
            if (GlowLife.Decide(apply, superseded, (int)__instance.m_state) == GlowAction.Revive)
            {
                __instance.m_state = GlowstickInstance.eFadeState.One;
                __instance.m_progression = 1f;
                revived = true;
            }

            // ③ 诊断（每秒一行）
            GlowLifeRegistry.Report(__instance, apply, isMine, target, revived);
        }
    }

    /// <summary>
    /// 荧光棒实例的光源与材质变色。
    /// </summary>
    [HarmonyPatch(typeof(GlowstickInstance), nameof(GlowstickInstance.Update))]
    internal static class Patch_RainbowGlowstickUpdate
    {
        static void Postfix(GlowstickInstance __instance)
        {
            if (!ModConfig.Enabled.Value) return;
            UnityEngine.GameObject go;
            try { go = __instance.transform.gameObject; }
            catch { return; }
            if (go == null) return;
            int id = go.GetInstanceID();
            bool isMine = StickManager.IsLocalStick.ContainsKey(id);
            // The global switch is already checked above. The per-stick gate depends on
            // OnlyMounted and on whether StickManager tracks the stick.
            if (!RainbowPolicy.ShouldApply(true, ModConfig.OnlyMounted.Value, isMine)) return;

            RainbowSettings settings = ModConfig.Snapshot();
            RainbowCycle cycle = RainbowRegistry.Get(id);
            UnityEngine.Color original = __instance.m_LightColorTarget;
            bool custom = ModConfig.UseCustomPalette;
            UnityEngine.Color color;
            // Custom palette mode ignores the stick's own colour and steps the palette by frame
            // time. Otherwise the rainbow cycle works from the original target colour, and an
            // alpha of zero or below is replaced by 1.
            if (custom) color = RainbowRegistry.CustomColor(id, UnityEngine.Time.deltaTime);
            else
            {
                Rgb rgb = cycle.Apply(UnityEngine.Time.time, UnityEngine.Time.deltaTime,
                    new Rgb(original.r, original.g, original.b), settings, isMine);
                color = new UnityEngine.Color(rgb.R, rgb.G, rgb.B, original.a <= 0f ? 1f : original.a);
            }
            // Only the light gets the alpha-premultiplied palette colour; the body tint and the
            // report receive the raw colour.
            UnityEngine.Color lightColor = custom ? RainbowRegistry.LightColor(color) : color;
            __instance.m_LightColorTarget = lightColor;
            // Besides the target, the light's colour is set directly; any exception there is
            // ignored so that the tint and the report still run.
            try { if (__instance.m_light != null) __instance.m_light.Color = lightColor; }
            catch { }
            if (ModConfig.SyncBodyMaterial.Value) StickTint.Apply(go, color, isMine, custom);
            RainbowRegistry.Report(cycle, color, isMine);
        }
    }

    /// <summary>
    /// 手持的荧光棒（投掷武器）材质变色。
    /// </summary>
    [HarmonyPatch(typeof(ThrowingWeapon), nameof(ThrowingWeapon.Update))]
    internal static class Patch_RainbowHeldGlowStick
    {
        static void Postfix(ThrowingWeapon __instance)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.SyncBodyMaterial.Value) return;
            // OnlyMounted turns this hook off entirely, since held sticks never count as mounted
            // here.
            if (ModConfig.OnlyMounted.Value) return;
            string itemName = null;
            try { itemName = __instance.ItemDataBlock?.name; } catch { }
            if (string.IsNullOrEmpty(itemName) || !itemName.Contains("GlowStick")) return;
            UnityEngine.GameObject go;
            try { go = __instance.transform.gameObject; }
            catch { return; }
            if (go == null) return;
            int id = go.GetInstanceID();
            RainbowCycle cycle = RainbowRegistry.Get(id);
            UnityEngine.Color color;
            if (ModConfig.UseCustomPalette) color = RainbowRegistry.CustomColor(id, UnityEngine.Time.deltaTime);
            else
            {
                // Held sticks start from white and pass true as the mine flag to the cycle, but
                // false to StickTint.
                Rgb rgb = cycle.Apply(UnityEngine.Time.time, UnityEngine.Time.deltaTime, new Rgb(1f, 1f, 1f),
                    ModConfig.Snapshot(), true);
                color = new UnityEngine.Color(rgb.R, rgb.G, rgb.B, 1f);
            }
            StickTint.Apply(go, color, false, ModConfig.UseCustomPalette);
        }
    }
}
