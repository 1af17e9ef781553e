/*
 * Fastens an item onto its owner's player object and records per-stick flags keyed by GameObject
 * instance ID. SetParent turns off the item's collider and physics response. It then marks as
 * invalid every glowstick already recorded under that player, reparents the item and marks it
 * valid. On the locally owned player the item sits above the root at near-zero scale; on other
 * players it moves to a bone named RightUpperLeg_Roll if one exists. Nothing here removes entries
 * from the static dictionaries.
 */
using System.Collections.Generic;
using Agents;
using TargetTransforms;
using UnityEngine;
using Player;
namespace GlowStickOnBodyRestored
{
	internal static class StickManager
	{


		/// <summary>
		/// True when the stick was attached to the locally owned player, false otherwise.
		/// </summary>
		public static readonly Dictionary<int, bool> IsLocalStick = new Dictionary<int, bool>();
		/// <summary>
		/// Only IDs already present are switched to false, so entries build up over time.
		/// </summary>
		public static readonly Dictionary<int, bool> IsValidStick = new Dictionary<int, bool>();
		private static readonly Vector3 PosLocal = new Vector3(0f, 3f, 0f);
		private static readonly Vector3 PosRoot = new Vector3(0f, 1f, 0f);
		private static readonly Vector3 PosLeg = new Vector3(-0.14f, 0f, 0.1f);
		private static readonly Vector3 AngLeg = new Vector3(0f, 90f, 100f);
		private static readonly Vector3 Scale = new Vector3(0.00001f, 0.00001f, 0.00001f);

		public static void SetParent(Item item)
		{
			PlayerAgent playerAgent = item.Owner;
			if (playerAgent == null)
			{
				return;
			}
			GameObject gameObject = item.transform.gameObject;
			BoxCollider collider = gameObject.GetComponent<BoxCollider>();
			if (collider != null)
			{
				collider.enabled = false;
			}
			Rigidbody rigidbody = gameObject.GetComponent<Rigidbody>();
			if (rigidbody != null)
			{
				rigidbody.mass = 0f;
				rigidbody.velocity = Vector3.zero;
				rigidbody.detectCollisions = false;
				rigidbody.useGravity = false;
				rigidbody.freezeRotation = true;
			}
			// The search runs before reparenting, so the item being attached is only seen if it
			// was already under the player.
			GlowstickInstance[] sticks = playerAgent.gameObject.GetComponentsInChildren<GlowstickInstance>();
			foreach (GlowstickInstance glowstickInstance in sticks)
			{
				int instanceID = glowstickInstance.transform.gameObject.GetInstanceID();
				if (IsValidStick.ContainsKey(instanceID))
				{
					IsValidStick[instanceID] = false;
				}
			}
			gameObject.transform.parent = playerAgent.transform;
			IsValidStick[gameObject.GetInstanceID()] = true;
			if (playerAgent.IsLocallyOwned)
			{
				gameObject.transform.localPosition = PosLocal;
				IsLocalStick[gameObject.GetInstanceID()] = true;
				gameObject.transform.localScale = Scale;
				return;
			}
			gameObject.transform.localPosition = PosRoot;
			IsLocalStick[gameObject.GetInstanceID()] = false;
			// Includes inactive objects; if no bone with that name is found, the item stays at
			// PosRoot under the player root.
			TargetTransform[] targets = playerAgent.GetComponentsInChildren<TargetTransform>(true);
			for (int i = 0; i < targets.Length; i++)
			{
				TargetTransform target = targets[i];
				if (target.gameObject.name == "RightUpperLeg_Roll")
				{
					gameObject.transform.parent = target.gameObject.transform;
					gameObject.transform.localPosition = PosLeg;
					gameObject.transform.localEulerAngles = AngLeg;
					return;
				}
			}
		}
	}
}
