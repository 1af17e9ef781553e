using Agents;
using Gear;
using GameData;
using HarmonyLib;
using Player;
using UnityEngine;

namespace GlowStickOnBodyRestored;

internal static class Patches
{
    /// <summary>
    /// Sentinel position. Fake throws spawn here, OnItemSpawn recognises sticks by these exact
    /// coordinates, and spent sticks are parked here.
    /// </summary>
    private static readonly Vector3 ZeroPos = new(0f, -2000f, 0f);

    [HarmonyPatch(typeof(ThrowingWeapon), "Update")]
    internal static class Patch_OnThrowingWeaponUpdate
    {
        public static void Postfix(ThrowingWeapon __instance)
        {
            // Every condition must hold, including the input being pressed this frame and the item
            // name containing "GlowStick". Otherwise vanilla throwing runs untouched.
            if (!__instance.m_ready ||
                __instance.m_inThrowCharge ||
                __instance.m_inThrowRelease ||
                __instance.m_hasThrown ||
                !__instance.IsEnabled ||
                __instance.Owner == null ||
                __instance.FireButtonPressed ||
                !__instance.CanWield ||
                !InputMapper.GetButtonDown.Invoke((InputAction)7, __instance.Owner.InputFilter) ||
                !__instance.ItemDataBlock.name.Contains("GlowStick"))
            {
                return;
            }

            FakeThrow(__instance);
            // Set after the fake throw so the guard above returns early on the following frames.
            __instance.m_hasThrown = true;
        }

        /// <summary>
        /// Consumes one stick from the pack and replicates a spawn at ZeroPos with zero velocity.
        /// It then puts the weapon through the wait-for-ready cycle instead of a real throw.
        /// </summary>
        private static void FakeThrow(ThrowingWeapon glowstick)
        {
            glowstick.Sound.Post(AK.EVENTS.GLOWSTICKBOUNCE, glowstick.transform.position);

            PlayerBackpackManager.LocalBackpack.AmmoStorage.UpdateBulletsInPack((AmmoType)5, -1);

            ItemReplicationManager.ThrowItem(
                new pItemData
                {
                    itemID_gearCRC = glowstick.ItemDataBlock.persistentID
                },
                null,
                (ItemMode)3,
                ZeroPos,
                glowstick.transform.rotation,
                glowstick.Owner.FPSCamera.CameraRayDir * 0f,
                ZeroPos,
                glowstick.Owner.CourseNode,
                glowstick.Owner
            );

            glowstick.m_ready = false;
            glowstick.m_waitingForReady = true;
            // The weapon becomes ready again 0.5 s after the fake throw.
            glowstick.m_gotoReadyTimer = Clock.Time + 0.5f;

            glowstick.Owner.FPItemHolder.ItemHiddenTrigger = true;
            glowstick.Owner.Sync.SendThrowStatus((pPlayerThrowStatus.StatusEnum)2, false);
        }
    }

    [HarmonyPatch(typeof(ItemReplicationManager), "OnItemSpawn")]
    internal static class Patch_OnItemSpawn
    {
        public static void Postfix(ItemReplicationManager __instance, pItemSpawnData spawnData,
            ItemReplicator replicator)
        {
            // Only spawns carrying ZeroPos exactly, i.e. those from FakeThrow, are attached.
            // Ordinary thrown sticks spawn elsewhere and are ignored.
            if (replicator.Item.gameObject.name.Contains("Consumable_GlowStick_Instance") &&
                spawnData.position.x == 0f && spawnData.position.y == -2000f && spawnData.position.z == 0f)
            {
                StickManager.SetParent(replicator.Item);
            }
        }
    }

    [HarmonyPatch(typeof(GlowstickInstance), "Update")]
    internal static class Patch_Update
    {
        public static void Postfix(GlowstickInstance __instance)
        {
            // The GameObject instance ID is the key shared by StickManager, RainbowRegistry,
            // GlowLifeRegistry and StickTint.
            int id = __instance.transform.gameObject.GetInstanceID();

            if (!StickManager.IsLocalStick.ContainsKey(id))
            {
                return;
            }

            PlayerAgent owner = __instance.Owner;
            GameObject gameObject = __instance.transform.gameObject;

            // Runs only on the first FadeIn frame, before any progression. It halves the lifetime
            // and sets light range to 4× for entries whose IsLocalStick value is true and 2× for
            // the rest.
            if (__instance.m_state == eFadeState.FadeIn && __instance.m_progression == 0f)
            {
                __instance.s_lightLifeTime *= 0.5f;
                __instance.m_light.Range = __instance.s_lightRange * (StickManager.IsLocalStick[id] ? 4f : 2f);
            }

            // A stick marked not valid while fully lit is pushed into FadeOut from progression 1
            // at speed 1/3.
            if (!StickManager.IsValidStick[id] && __instance.m_state == eFadeState.One)
            {
                __instance.m_progression = 1f;
                __instance.m_progressionSpeed = 0.33333334f;
                __instance.m_state = eFadeState.FadeOut;
            }

            if (__instance.m_state == eFadeState.Done)
            {
                // The variable named mounted here holds the IsValidStick value. A stick counts as
                // superseded when that value is false.
                bool superseded = GlowLife.IsSuperseded(
                    StickManager.IsValidStick.TryGetValue(id, out bool mounted),
                    mounted);
                bool manage = GlowLife.ShouldManage(
                    ModConfig.Permanent.Value,
                    ModConfig.PermanentMountedOnly.Value,
                    StickManager.IsLocalStick[id]);

                // Revived sticks fall through to the position update. All others are detached and
                // parked at ZeroPos, skipping it.
                if (GlowLife.Decide(manage, superseded, (int)__instance.m_state) == GlowAction.Revive)
                {
                    __instance.m_state = eFadeState.One;
                    __instance.m_progression = 1f;
                }
                else
                {
                    gameObject.transform.parent = null;
                    __instance.m_light.transform.position = ZeroPos;
                    gameObject.transform.localPosition = ZeroPos;
                    return;
                }
            }

            // Only the owner's client moves the light: 0.8 below the camera, 0.3 behind and 0.4 to
            // the right. It is kept at least 0.2 above the feet, e.g. a camera 0.9 above the feet
            // would give 0.1 and is raised to 0.2.
            if (StickManager.IsLocalStick[id] && owner.IsLocallyOwned)
            {
                Vector3 vector = owner.FPSCamera.Position;

                vector.y -= 0.8f;
                vector += owner.FPSCamera.FlatForward.normalized * -0.3f;
                vector += owner.FPSCamera.FlatRight.normalized * 0.4f;

                if (vector.y < owner.Position.y + 0.2f)
                {
                    vector.y = owner.Position.y + 0.2f;
                }

                __instance.m_light.transform.position = vector;
            }
        }
    }

    [HarmonyPatch(typeof(GlowstickInstance), "OnDespawn")]
    internal static class Patch_OnDespawn
    {
        public static void Postfix(GlowstickInstance __instance)
        {
            // Drops all per-ID state so an instance ID reused later starts fresh. The registries
            // are cleared for every stick, because rainbow and tint state is kept for unmounted
            // sticks too.
            int id = __instance.transform.gameObject.GetInstanceID();

            if (StickManager.IsLocalStick.ContainsKey(id))
            {
                StickManager.IsLocalStick.Remove(id);
                StickManager.IsValidStick.Remove(id);
            }

            RainbowRegistry.Forget(id);
            GlowLifeRegistry.Forget(id);
            StickTint.Forget(id);
        }
    }

    [HarmonyPatch(typeof(GameStateManager), "DoChangeState")]
    internal static class Patch_DoChangeState
    {
        public static void Postfix(GameStateManager __instance, eGameStateName nextState)
        {
            int stateValue = (int)nextState;

            // States 10 and 11 wipe all per-stick tables.
            if (stateValue == 10 || stateValue == 11)
            {
                StickManager.IsLocalStick.Clear();
                StickManager.IsValidStick.Clear();
                RainbowRegistry.Clear();
                GlowLifeRegistry.Clear();
                StickTint.Clear();
            }

            if (stateValue == 7 || stateValue == 10)
            {
                // Posted 100 units below the origin.
                CellSound.Post(AK.EVENTS.GLOWSTICKBOUNCE, Vector3.zero - Vector3.up * 100f);
            }
        }
    }

    [HarmonyPatch(typeof(GlowstickInstance), "Update")]
    internal static class Patch_PermanentGlow
    {
        public static void Postfix(GlowstickInstance __instance)
        {
            // Does nothing when permanence is off and the multiplier is exactly 1.
            if (!ModConfig.Permanent.Value && ModConfig.LifeMultiplier.Value == 1f)
            {
                return;
            }

            GameObject gameObject;
            // Any failure reading the transform just skips this stick for the frame.
            try
            {
                gameObject = __instance.transform.gameObject;
            }
            catch
            {
                return;
            }

            if (gameObject == null)
            {
                return;
            }

            int id = gameObject.GetInstanceID();

            // Mounted means the ID is present in IsLocalStick, whatever its value.
            bool mounted = StickManager.IsLocalStick.ContainsKey(id);
            bool manage = GlowLife.ShouldManage(
                ModConfig.Permanent.Value,
                ModConfig.PermanentMountedOnly.Value,
                mounted);

            bool exists = StickManager.IsValidStick.TryGetValue(id, out bool valid);
            bool superseded = GlowLife.IsSuperseded(exists, valid);

            if (!manage && ModConfig.LifeMultiplier.Value == 1f)
            {
                return;
            }

            float current = __instance.s_lightLifeTime;
            // The lifetime from the first frame it is positive is kept as the baseline. Targets
            // are always computed from it, so the multiplier never compounds frame over frame.
            float baseline = GlowLifeRegistry.Baseline(id, current);
            float target = GlowLife.TargetLifeTime(baseline, current, ModConfig.LifeMultiplier.Value);

            // Permanent sticks have the target reasserted every frame. Others get it once per
            // instance ID.
            bool permanent = manage && !superseded;
            if (permanent)
            {
                __instance.s_lightLifeTime = target;
            }
            else if (GlowLifeRegistry.ShouldApplyOnce(id, target))
            {
                __instance.s_lightLifeTime = target;
            }

            bool revived = false;
            // Only Revive needs action here. KeepAlive leaves the state as it is.
            if (GlowLife.Decide(permanent, superseded, (int)__instance.m_state) == GlowAction.Revive)
            {
                __instance.m_state = eFadeState.One;
                __instance.m_progression = 1f;
                revived = true;
            }

            GlowLifeRegistry.Report(__instance, permanent, mounted, target, revived);
        }
    }

    [HarmonyPatch(typeof(GlowstickInstance), "Update")]
    internal static class Patch_RainbowGlowstickUpdate
    {
        public static void Postfix(GlowstickInstance __instance)
        {
            if (!ModConfig.Enabled.Value)
            {
                return;
            }

            GameObject gameObject;
            try
            {
                gameObject = __instance.transform.gameObject;
            }
            catch
            {
                return;
            }

            if (gameObject == null)
            {
                return;
            }

            int id = gameObject.GetInstanceID();

            bool mounted = StickManager.IsLocalStick.ContainsKey(id);
            // Enabled was already checked above, so true is passed for it.
            if (!RainbowPolicy.ShouldApply(true, ModConfig.OnlyMounted.Value, mounted))
            {
                return;
            }

            RainbowSettings settings = ModConfig.Snapshot();
            RainbowCycle cycle = RainbowRegistry.Get(id);

            // Starts from the current target colour and writes the result back. The cycle
            // therefore receives its own previous output on the next frame.
            Color current = __instance.m_LightColorTarget;
            Rgb result = cycle.Apply(Time.time, Time.deltaTime,
                new Rgb(current.r, current.g, current.b), settings, mounted);

            // Keeps the existing alpha, unless it is zero or negative, in which case 1 is used.
            Color color = new(result.R, result.G, result.B, current.a <= 0f ? 1f : current.a);
            __instance.m_LightColorTarget = color;

            // A failing light write is ignored so that tinting and reporting still run.
            try
            {
                if (__instance.m_light != null)
                {
                    __instance.m_light.Color = color;
                }
            }
            catch
            {
            }

            if (ModConfig.SyncBodyMaterial.Value)
            {
                StickTint.Apply(gameObject, color, mounted);
            }

            RainbowRegistry.Report(cycle, color, mounted);
        }
    }

    [HarmonyPatch(typeof(ThrowingWeapon), "Update")]
    internal static class Patch_RainbowHeldGlowStick
    {
        /// <summary>
        /// Tints only the held weapon's body, from a white base. It is skipped under OnlyMounted,
        /// and its cycle is keyed by the weapon's own instance ID, separate from any spawned stick.
        /// </summary>
        public static void Postfix(ThrowingWeapon __instance)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.SyncBodyMaterial.Value)
            {
                return;
            }

            if (ModConfig.OnlyMounted.Value)
            {
                return;
            }

            string name = null;
            try
            {
                ItemDataBlock block = __instance.ItemDataBlock;
                if (block != null)
                {
                    name = block.name;
                }
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(name) || !name.Contains("GlowStick"))
            {
                return;
            }

            GameObject gameObject;
            try
            {
                gameObject = __instance.transform.gameObject;
            }
            catch
            {
                return;
            }

            if (gameObject == null)
            {
                return;
            }

            RainbowCycle cycle = RainbowRegistry.Get(gameObject.GetInstanceID());
            Rgb result = cycle.Apply(Time.time, Time.deltaTime,
                new Rgb(1f, 1f, 1f), ModConfig.Snapshot(), true);

            StickTint.Apply(gameObject, new Color(result.R, result.G, result.B, 1f), false);
        }
    }
}
