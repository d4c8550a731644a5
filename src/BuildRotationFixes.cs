/*
 * Handles build pieces whose item data carries an X or Z tilt. Such a piece is placed with its yaw
 * about world up followed by its authored tilt, both for the placed structure and for the ghost
 * preview. ExtractYaw recovers the yaw from a placed rotation by removing that same tilt.
 */
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
	internal static class BuildRotationFixes
	{
		/// <summary>
		/// Tilts within 0.5° of zero, wrapped, count as none; buildRotation.x = 360 gives a delta
		/// of 0, while −90 gives 90.
		/// </summary>
		internal static bool HasAuthoredTilt(InventoryItem item)
		{
			return item != null && (Mathf.Abs(Mathf.DeltaAngle(0f, item.buildRotation.x)) > 0.5f || Mathf.Abs(Mathf.DeltaAngle(0f, item.buildRotation.z)) > 0.5f);
		}

		internal static Quaternion RotationFor(InventoryItem item, int yaw)
		{
			// The tilt is applied in the piece's own frame first, then the yaw turns the result
			// about world up.
			return HasAuthoredTilt(item)
				? Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(item.buildRotation.x, 0f, item.buildRotation.z)
				: Quaternion.Euler(0f, yaw, 0f);
		}

		internal static int ExtractYaw(InventoryItem item, Quaternion placedRotation)
		{
			if (!HasAuthoredTilt(item))
			{
				return Mathf.RoundToInt(placedRotation.eulerAngles.y);
			}

			Quaternion tilt = Quaternion.Euler(item.buildRotation.x, 0f, item.buildRotation.z);
			// Right-multiplying by the inverse tilt removes the tilt that RotationFor added,
			// leaving only the yaw; the value is wrapped into 0 to 360 before rounding.
			float yaw = Mathf.Repeat((placedRotation * Quaternion.Inverse(tilt)).eulerAngles.y, 360f);
			return Mathf.RoundToInt(yaw);
		}
	}

	// Apply the item's authored tilt on top of the placed yaw.
	[HarmonyPatch(typeof(BuildManager), "BuildItem")]
	internal static class BuiltStructureRotationPatch
	{
		private static void Postfix(int itemID, int yRotation, GameObject __result)
		{
			InventoryItem item;
			if (__result == null || ItemManager.Instance?.allItems == null || !ItemManager.Instance.allItems.TryGetValue(itemID, out item) || !BuildRotationFixes.HasAuthoredTilt(item))
			{
				return;
			}

			__result.transform.rotation = BuildRotationFixes.RotationFor(item, yRotation);
			// Brings colliders in line with the new rotation at once, so physics queries in the
			// same frame see the tilted piece.
			Physics.SyncTransforms();
		}
	}

	[HarmonyPatch(typeof(BuildManager), "NewestBuild")]
	internal static class BuildGhostRotationPatch
	{
		private static void Postfix(BuildManager __instance, InventoryItem ___currentItem)
		{
			if (__instance?.ghostItem == null || !__instance.ghostItem.activeSelf || ___currentItem == null || !___currentItem.buildable || !BuildRotationFixes.HasAuthoredTilt(___currentItem))
			{
				return;
			}

			// Re-applied after NewestBuild, so the ghost shows the same tilt the placed piece will
			// get.
			__instance.ghostItem.transform.rotation = BuildRotationFixes.RotationFor(___currentItem, __instance.yRotation);
		}
	}
}
