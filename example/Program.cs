// Starts the plug-in as BepInEx would, then plays about 120 s of the game on the stand-ins at 60
// frames a second: the local player wears two glow sticks in turn, a teammate gets one, and one is
// thrown as usual. Every 10 s it prints what each stick and the held glow stick look like.
using System;
using System.Linq;
using GameData;
using GlowStickOnBodyRestored;
using Player;
using TargetTransforms;
using UnityEngine;

new EntryPoint().Load();

var game = new GameStateManager();
// Sticks spawned exactly at this point are hung on their owner's body. Others stay as thrown.
var marker = new Vector3(0f, -2000f, 0f);
int emission = Shader.PropertyToID("_EmissionColor"), body = Shader.PropertyToID("_Color");

PlayerAgent me = new GameObject("LocalPlayer").AddComponent<PlayerAgent>();
me.IsLocallyOwned = true;
// Facing +z with +x to the right. The direction never changes while the position moves.
me.FPSCamera.FlatForward = me.FPSCamera.CameraRayDir = new Vector3(0f, 0f, 1f);
me.FPSCamera.FlatRight = new Vector3(1f, 0f, 0f);
// Three throwables. Each fire spends one, so one is left after the fires at frames 6 and 3600.
PlayerBackpackManager.LocalBackpack.AmmoStorage.UpdateBulletsInPack(AmmoType.Throwable, 3);

var held = new GameObject("GlowStick_Held");
held.transform.parent = me.transform;
held.AddComponent<MeshRenderer>().material = new Material(new Shader("_Color", "_EmissionColor"));
ThrowingWeapon weapon = held.AddComponent<ThrowingWeapon>();
weapon.Owner = me;
weapon.ItemDataBlock = new ItemDataBlock { name = "CONSUMABLE_GlowStick", persistentID = 114 };

PlayerAgent mate = new GameObject("Teammate").AddComponent<PlayerAgent>();
mate.transform.position = new Vector3(2f, 0f, 0f);
var leg = new GameObject("RightUpperLeg_Roll");
leg.AddComponent<TargetTransform>();
leg.transform.parent = mate.transform;
leg.transform.localPosition = new Vector3(0.15f, 0.9f, 0f);

const float dt = 1f / 60f;
// 7200 frames at 60 a second make 120 s.
for (int frame = 1; frame <= 7200; frame++)
{
    Time.deltaTime = dt;
    // The game's Clock and Unity's Time are kept in step, because the weapon's ready timer is read
    // against Clock.Time.
    Time.time = Clock.Time = frame * dt;
    // The player walks at 0.1 units a second along z, so a worn light has to follow a moving body.
    me.transform.position = new Vector3(0f, 0f, Time.time * 0.1f);
    me.FPSCamera.Position = me.transform.position + new Vector3(0f, 1.6f, 0f);

    if (frame == 1) game.DoChangeState((eGameStateName)7);
    // Fires at 0.1 s and 60 s. Each hangs a new stick on the local player, and the second makes
    // the first fade out and park at the marker.
    if (frame == 6 || frame == 3600) InputMapper.Press(InputAction.Fire);
    // At 1 s the teammate's stick spawns at the marker and goes on the right-thigh bone.
    if (frame == 60)
        ItemReplicationManager.ThrowItem(new pItemData(), null, ItemMode.Attached, marker, Quaternion.identity,
            Vector3.zero, marker, null, mate);
    // At 2 s a stick lands at (1, 0, 4), away from the marker, so it stays an ordinary thrown
    // stick.
    if (frame == 120)
        ItemReplicationManager.ThrowItem(new pItemData(), null, ItemMode.Attached, new Vector3(1f, 0f, 4f),
            Quaternion.identity, new Vector3(0f, 2f, 5f), new Vector3(1f, 0f, 4f), null, me);

    weapon.Update();
    // Updates a copy, so a stick that leaves the list during its update cannot break the
    // enumeration.
    foreach (GlowstickInstance stick in ItemReplicationManager.LiveSticks.ToArray()) stick.Update();

    // Reports every 600 frames, once each 10 s.
    if (frame % 600 != 0) continue;
    Console.WriteLine($"--- {Time.time:0} s");
    foreach (GlowstickInstance stick in ItemReplicationManager.LiveSticks)
    {
        Material material = stick.GetComponent<MeshRenderer>().material;
        Console.WriteLine($"stick {stick.gameObject.GetInstanceID()} owner={stick.Owner.gameObject.name}" +
                          $" parent={stick.transform.parent?.gameObject.name ?? "-"} state={stick.m_state}" +
                          $" life={stick.s_lightLifeTime:0.##} range={stick.m_light.Range:0.##}" +
                          $" light={stick.m_light.Color} at {stick.m_light.transform.position}" +
                          $" body={material.GetColor(body)} emission={material.GetColor(emission)}");
    }
    Console.WriteLine($"held body={held.GetComponent<MeshRenderer>().material.GetColor(body)}" +
                      $" throwables={PlayerBackpackManager.LocalBackpack.AmmoStorage.GetBulletsInPack(AmmoType.Throwable)}");
}

// One stick is despawned by hand, then state 10 clears the rest.
ItemReplicationManager.LiveSticks[0].OnDespawn();
game.DoChangeState((eGameStateName)10);
