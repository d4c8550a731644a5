/*
 * Takes over movement for ground mobs that stand inside the cave network, and ties cave content
 * into the world's save and generation flow. Harmony prefixes send a mob's Knockback,
 * SetDestination, SetTarget and SetPosition calls to a CaveGroundMobMotor when it has one, and
 * return false so the vanilla method is skipped. The host runs the motor's simulation and sends
 * positions now and then, while clients simulate on their own and blend toward the host's
 * positions. Other patches record removed chests and defeated guards for the run save, move
 * villager spawns out of caves, and resize the map. The generation coroutine is wrapped so that
 * biome and cave stages, cave validation and final checks run after native generation, and any
 * failure there ends generation with a logged reason. One encounter component places a statue and
 * spawns a boss in the central chamber, and the statue adds a map marker the first time it is
 * seen.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace MuckReforged;

internal static partial class CaveNetwork
{
	private enum CaveSurfaceKind
	{
		Floor,
		Wall,
		Ceiling
	}

	private enum OreTier
	{
		Stone,
		Coal,
		Iron,
		Gold,
		Mithril,
		Adamantite,
		Obamium,
		Ruby,
		Unknown
	}

	private struct WaterColliderState
	{
		internal bool Enabled;
	}

	private struct WaterRendererState
	{
		internal bool Enabled;

		internal bool ForceRenderingOff;
	}
}

[HarmonyPatch(typeof(ChestManager), "RemoveChest")]
internal static class GeneratedTreasureRemovalPatch
{
	/// <summary>
	/// Runs before the game removes the chest and leaves that removal to the original method. It
	/// only touches a chest that is listed under the same id in ResourceManager.list, is not a
	/// build, and whose resource object holds this exact Chest instance.
	/// </summary>
	private static void Prefix(ChestManager __instance, int chestId)
	{
		Chest chest;
		GameObject chestObject;
		if (__instance?.chests == null || !__instance.chests.TryGetValue(chestId, out chest) || chest == null || ResourceManager.Instance?.list == null || !ResourceManager.Instance.list.TryGetValue(chestId, out chestObject) || ResourceManager.Instance.builds?.ContainsKey(chestId) == true || chestObject == null || chestObject.GetComponentInChildren<Chest>(true) != chest)
		{
			return;
		}
		// Only the host writes the removal into the run save, but every peer clears it from the
		// biome bookkeeping and the resource list.
		if (LocalClient.serverOwner)
		{
			RunSaveService.TrackRemovedResource(chestId);
		}
		BiomeExpansion.NoteRemoved(chestId);
		ResourceManager.Instance.list.Remove(chestId);
	}
}

internal sealed class CaveEncounterIdentity : MonoBehaviour, SharedObject
{
	private int id;

	public void SetId(int value)
	{
		id = value;
	}

	public int GetId()
	{
		return id;
	}
}

internal sealed class CaveGuardDefeatMarker : MonoBehaviour
{
	/// <summary>
	/// -1 means no encounter, and the defeat patch ignores any value below zero.
	/// </summary>
	internal int EncounterId = -1;
}

[HarmonyPatch(typeof(HitableMob), "OnKill")]
internal static class CaveGuardDefeatSavePatch
{
	/// <summary>
	/// Because this prefix runs before OnKill, the host records the encounter id as removed while
	/// the mob component is still there to read.
	/// </summary>
	private static void Prefix(HitableMob __instance)
	{
		CaveGuardDefeatMarker marker = __instance?.GetComponent<CaveGuardDefeatMarker>();
		if (LocalClient.serverOwner && marker != null && marker.EncounterId >= 0)
		{
			RunSaveService.TrackRemovedResource(marker.EncounterId);
		}
	}
}

/// <summary>
/// Moves a cave ground mob by hand, without the NavMeshAgent. Each frame it checks a capsule cast
/// and a downward ground probe before it steps along a route built by CaveNetwork.
/// </summary>
internal sealed class CaveGroundMobMotor : MonoBehaviour
{
	private Mob mob;

	private Vector3 destination;

	/// <summary>
	/// Becomes false when the waypoint is reached or a route can't be built, and Simulate then
	/// stops walking until SetDestination is called again.
	/// </summary>
	private bool hasDestination;

	private int groundMask;

	private Vector3 knockbackVelocity;

	private float knockbackUntil;

	private bool motorKnocked;

	/// <summary>
	/// Points at the first route node that is still more than 2.8 units away horizontally.
	/// </summary>
	private int routeIndex;

	private Vector3 routeTarget;

	/// <summary>
	/// Until this time, small target moves reuse the route that is already built.
	/// </summary>
	private float nextRouteRefresh;

	private float nextTargetRefresh;

	private float nextStuckRebuild;

	private Vector3 lastRemotePosition;

	/// <summary>
	/// The offset from a host update that is still left to blend in.
	/// </summary>
	private Vector3 remoteCorrection;

	private float nextHostSync;

	private Vector3 lastSyncedPosition;

	private const float HostSyncInterval = 0.5f;

	private const float SnapDistance = 10f;

	/// <summary>
	/// RaycastNonAlloc fills at most 16 hits per probe and drops any further hits.
	/// </summary>
	private readonly RaycastHit[] groundHits = new RaycastHit[16];

	private readonly List<Vector3> route = new List<Vector3>();

	private void Awake()
	{
		mob = GetComponent<Mob>();
		lastRemotePosition = transform.position;
		int groundLayer = LayerMask.NameToLayer("Ground");
		// If there is no "Ground" layer, -5 is every layer except layer 2, Unity's Ignore Raycast
		// layer.
		groundMask = groundLayer >= 0 ? 1 << groundLayer : -5;
		if (mob?.agent != null)
		{
			// The agent stays on the mob but no longer writes to the transform, so the motor is
			// the only thing that moves it.
			mob.agent.updatePosition = false;
			mob.agent.updateRotation = false;
		}
	}

	internal void SetDestination(Vector3 value)
	{
		destination = value;
		hasDestination = true;
		// The route is kept while the refresh window is open, nodes remain and the new target is
		// within 6 units (36 is 6 squared). For example, a target that moves 4 units (16 < 36)
		// does not trigger a rebuild.
		if (Time.time < nextRouteRefresh && routeIndex < route.Count && (value - routeTarget).sqrMagnitude < 36f)
		{
			return;
		}
		nextRouteRefresh = Time.time + 1.25f;
		routeTarget = value;
		routeIndex = 0;
		// If building the route fails, the mob stays idle until a later call succeeds.
		hasDestination = CaveNetwork.TryBuildNavigationRoute(transform.position, value, route);
	}

	internal void ApplyKnockback(Vector3 value)
	{
		Vector3 horizontal = new Vector3(value.x, 0f, value.z);
		// A push shorter than 0.1 units horizontally is ignored.
		if (!(horizontal.sqrMagnitude < 0.01f))
		{
			// The push strength is not used: every knockback starts at speed 10 along the push
			// direction, lasts 0.75 s, and fades in Simulate.
			knockbackVelocity = horizontal.normalized * 10f;
			knockbackUntil = Time.time + 0.75f;
			motorKnocked = true;
			if (mob != null)
			{
				mob.knocked = true;
			}
			if (mob?.animator != null)
			{
				mob.animator.SetBool("Knockback", true);
			}
		}
	}

	internal void ReceiveRemotePosition(Vector3 position)
	{
		Vector3 offset = position - transform.position;
		// A gap of more than 10 units (100 squared) is snapped at once. A smaller gap is stored so
		// that ClientUpdate can blend it in over several frames.
		if (offset.sqrMagnitude > SnapDistance * SnapDistance)
		{
			transform.position = position;
			remoteCorrection = Vector3.zero;
			lastRemotePosition = position;
		}
		else
		{
			remoteCorrection = offset;
		}
	}

	private void Update()
	{
		// Outside the cave bounds the motor does nothing.
		if (mob != null && CaveNetwork.IsInside(transform.position))
		{
			if (!LocalClient.serverOwner)
			{
				ClientUpdate();
			}
			else if (!RunSaveService.RestoreBlocked && CaveNetwork.BuildResult.State == CaveBuildState.Passed)
			{
				// Sends a position at most every 0.5 s, and only when the mob has moved more than
				// 0.2 units (0.04 squared) since the last send.
				if (Time.time >= nextHostSync)
				{
					nextHostSync = Time.time + HostSyncInterval;
					if ((transform.position - lastSyncedPosition).sqrMagnitude > 0.04f)
					{
						lastSyncedPosition = transform.position;
						try
						{
							ServerSend.MobMove(mob.GetId(), transform.position);
						}
						catch (Exception ex)
						{
							// A failed send is only logged, and simulation goes on.
							Plugin.Log.LogDebug("Cave mob sync skipped: " + ex.Message);
						}
					}
				}
				Simulate();
			}
		}
	}

	private void ClientUpdate()
	{
		Vector3 startPosition = transform.position;
		if (CaveNetwork.BuildResult.State == CaveBuildState.Passed)
		{
			Simulate();
		}
		if (remoteCorrection.sqrMagnitude > 0.0001f)
		{
			// Applies min(dt*6, 1) of the remaining offset. At 60 fps that is about 10% per frame,
			// so the gap shrinks step by step and never overshoots.
			Vector3 correction = remoteCorrection * Mathf.Clamp01(Time.deltaTime * 6f);
			transform.position += correction;
			remoteCorrection -= correction;
		}
		// The animation speed comes from the real movement this frame, correction included, and
		// the Max guards against a zero delta time.
		Vector3 velocity = (transform.position - startPosition) / Mathf.Max(Time.deltaTime, 0.001f);
		velocity.y = 0f;
		SetVelocity(velocity);
		lastRemotePosition = transform.position;
	}

	private void Simulate()
	{
		// The route is re-aimed at the target's current position every 0.35 s.
		if (mob.target != null && Time.time >= nextTargetRefresh)
		{
			nextTargetRefresh = Time.time + 0.35f;
			SetDestination(mob.target.position);
		}
		if (motorKnocked)
		{
			// During knockback the mob slides along the push only where TryStep finds ground. The
			// velocity fades by a lerp factor of dt*4.5, and route following is skipped.
			if (Time.time < knockbackUntil)
			{
				float distance = knockbackVelocity.magnitude * Time.deltaTime;
				Vector3 next;
				if (TryStep(knockbackVelocity.normalized, distance, out next))
				{
					transform.position = next;
				}
				knockbackVelocity = Vector3.Lerp(knockbackVelocity, Vector3.zero, Time.deltaTime * 4.5f);
				SetVelocity(knockbackVelocity);
				return;
			}
			motorKnocked = false;
			mob.knocked = false;
			if (mob.animator != null)
			{
				mob.animator.SetBool("Knockback", false);
			}
		}
		if (!hasDestination || mob.IsAttacking())
		{
			return;
		}
		Vector3 waypoint = destination;
		// Skips nodes already within 2.8 units (7.84 squared). If all nodes are used up, the mob
		// heads for the final destination itself.
		while (routeIndex < route.Count)
		{
			Vector3 toNode = route[routeIndex] - transform.position;
			toNode.y = 0f;
			if (toNode.sqrMagnitude > 7.84f)
			{
				waypoint = route[routeIndex];
				break;
			}
			routeIndex++;
		}
		Vector3 toWaypoint = waypoint - transform.position;
		toWaypoint.y = 0f;
		// Arrival counts once the mob is within about 1.18 units (1.4 squared) horizontally.
		if (toWaypoint.sqrMagnitude < 1.4f)
		{
			hasDestination = false;
			SetVelocity(Vector3.zero);
			return;
		}
		// Speed is clamped to 1.5–12, with 3 if there is no mob type. For example, speed 5 at dt
		// 0.02 gives a step of 0.1.
		float step = Mathf.Clamp(mob.mobType?.speed ?? 3f, 1.5f, 12f) * Time.deltaTime;
		Vector3 nextPosition;
		if (!TrySteeredStep(toWaypoint.normalized, step, out nextPosition))
		{
			SetVelocity(Vector3.zero);
			// When every direction is blocked, the route is rebuilt no more often than once every
			// 0.6–0.9 s, with the timing randomised. Clearing nextRouteRefresh also lets the next
			// SetDestination rebuild right away.
			if (!(Time.time < nextStuckRebuild))
			{
				nextStuckRebuild = Time.time + 0.6f + UnityEngine.Random.value * 0.3f;
				nextRouteRefresh = 0f;
				CaveNetwork.TryBuildNavigationRoute(transform.position, destination, route);
				routeIndex = 0;
			}
		}
		else
		{
			Vector3 velocity = (nextPosition - transform.position) / Mathf.Max(Time.deltaTime, 0.001f);
			transform.position = nextPosition;
			if (velocity.sqrMagnitude > 0.02f)
			{
				// Turns the mob smoothly toward its horizontal direction of travel.
				transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(new Vector3(velocity.x, 0f, velocity.z)), Time.deltaTime * 8f);
			}
			SetVelocity(velocity);
		}
	}

	private bool TrySteeredStep(Vector3 direction, float step, out Vector3 next)
	{
		// Tries straight ahead first, then turns to left and right that grow wider, up to a full
		// reverse. The first direction that passes TryStep is taken.
		int[] turnAngles = new int[12] { 0, 24, -24, 48, -48, 72, -72, 105, -105, 145, -145, 180 };
		foreach (int angle in turnAngles)
		{
			if (TryStep(Quaternion.Euler(0f, angle, 0f) * direction, step, out next))
			{
				return true;
			}
		}
		next = transform.position;
		return false;
	}

	/// <summary>
	/// Sweeps a capsule of radius 0.34 (body from 0.64 to 2.55 above the feet) over step+0.15 to
	/// detect walls. It then casts down from 3 units above the target point over 7 units and takes
	/// the nearest hit that works as floor. That hit must be no steeper than about 58° (normal·up ≥
	/// 0.52), inside the cave at 0.8 units up, and within 1.25 units of the current height.
	/// </summary>
	private bool TryStep(Vector3 direction, float step, out Vector3 next)
	{
		next = transform.position;
		Vector3 bottom = transform.position + Vector3.up * 0.64f;
		Vector3 top = transform.position + Vector3.up * 2.55f;
		if (Physics.CapsuleCast(bottom, top, 0.34f, direction, step + 0.15f, groundMask, QueryTriggerInteraction.Ignore))
		{
			return false;
		}
		int hitCount = Physics.RaycastNonAlloc(transform.position + direction * step + Vector3.up * 3f, Vector3.down, groundHits, 7f, groundMask, QueryTriggerInteraction.Ignore);
		float closestDistance = float.PositiveInfinity;
		Vector3 closestPoint = Vector3.zero;
		bool found = false;
		for (int i = 0; i < hitCount; i++)
		{
			RaycastHit hit = groundHits[i];
			if (!(Vector3.Dot(hit.normal, Vector3.up) < 0.52f) && CaveNetwork.IsInside(hit.point + Vector3.up * 0.8f) && !(Mathf.Abs(hit.point.y - transform.position.y) > 1.25f) && !(hit.distance >= closestDistance))
			{
				closestDistance = hit.distance;
				closestPoint = hit.point;
				found = true;
			}
		}
		if (!found)
		{
			return false;
		}
		// The 0.08 lift keeps the next probe starting above the surface.
		next = closestPoint + Vector3.up * 0.08f;
		return true;
	}

	private void SetVelocity(Vector3 velocity)
	{
		if (mob?.animator != null)
		{
			// Only the animator's Speed parameter is set here. Position is never changed.
			mob.animator.SetFloat("Speed", velocity.magnitude);
		}
	}
}

[HarmonyPatch(typeof(Mob), "Animate")]
internal static class CaveMobVanillaAnimationPatch
{
	/// <summary>
	/// Mobs that have a motor skip the vanilla animation, because the motor sets the animator
	/// itself.
	/// </summary>
	private static bool Prefix(Mob __instance)
	{
		return __instance?.GetComponent<CaveGroundMobMotor>() == null;
	}
}

[HarmonyPatch(typeof(Mob), "FootSteps")]
internal static class CaveMobVanillaFootstepPatch
{
	private static bool Prefix(Mob __instance)
	{
		return __instance?.GetComponent<CaveGroundMobMotor>() == null;
	}
}

[HarmonyPatch(typeof(Mob), "Knockback")]
internal static class CaveMobKnockbackPatch
{
	private static bool Prefix(Mob __instance, Vector3 dir)
	{
		CaveGroundMobMotor motor = __instance?.GetComponent<CaveGroundMobMotor>();
		if (motor == null)
		{
			return true;
		}
		motor.ApplyKnockback(dir);
		return false;
	}
}

[HarmonyPatch(typeof(Mob), "SetDestination")]
internal static class CaveMobDestinationPatch
{
	private static bool Prefix(Mob __instance, Vector3 dest)
	{
		CaveGroundMobMotor motor = __instance?.GetComponent<CaveGroundMobMotor>();
		if (motor == null)
		{
			return true;
		}
		motor.SetDestination(dest);
		return false;
	}
}

[HarmonyPatch(typeof(Mob), "SetTarget")]
internal static class CaveMobTargetPatch
{
	private static bool Prefix(Mob __instance, int targetId)
	{
		if (__instance?.GetComponent<CaveGroundMobMotor>() == null)
		{
			return true;
		}
		// Sets the target directly, with no agent work. An unknown player id gives a null target,
		// so Simulate stops re-aiming.
		__instance.targetPlayerId = targetId;
		Transform target;
		if (GameManager.players == null || !GameManager.players.TryGetValue(targetId, out PlayerManager player))
		{
			target = null;
		}
		else
		{
			target = player.transform;
		}
		__instance.target = target;
		return false;
	}
}

[HarmonyPatch(typeof(Mob), "SetPosition")]
internal static class CaveMobPositionPatch
{
	private static bool Prefix(Mob __instance, Vector3 nextPosition)
	{
		// Positions outside the cave, and villagers, are left to vanilla. Flying mobs inside the
		// cave ignore position updates entirely.
		if (__instance == null || !CaveNetwork.IsInside(nextPosition))
		{
			return true;
		}
		if (CaveNetwork.IsVillagerType(__instance.mobType))
		{
			return true;
		}
		if (__instance.GetComponent<MobFlying>() != null)
		{
			return false;
		}
		CaveGroundMobMotor motor = __instance.GetComponent<CaveGroundMobMotor>();
		// A client whose mob is already inside blends toward the host's position instead of
		// teleporting.
		if (motor != null && !LocalClient.serverOwner && CaveNetwork.IsInside(__instance.transform.position))
		{
			motor.ReceiveRemotePosition(nextPosition);
			return false;
		}
		if (motor == null)
		{
			// Any other ground mob that enters the cave gets a motor and is placed directly.
			__instance.gameObject.AddComponent<CaveGroundMobMotor>();
		}
		__instance.transform.position = nextPosition;
		return false;
	}
}

[HarmonyPatch(typeof(MobSpawner), "SpawnMob")]
internal static class ContentVariantSpawnPatch
{
	private static void Postfix(int mobType, int mobId)
	{
		if (MobManager.Instance?.mobs != null && MobManager.Instance.mobs.TryGetValue(mobId, out var mob))
		{
			NewMonsterRegistry.ApplySpawnedType(mob, mobType);
			// After the variant type is applied, a newly spawned cave ground mob that isn't a
			// villager or a flyer gets a motor, unless it already has one.
			if (!CaveNetwork.IsVillagerType(mob.mobType) && CaveNetwork.IsInside(mob.transform.position) && mob.GetComponent<MobFlying>() == null && mob.GetComponent<CaveGroundMobMotor>() == null)
			{
				mob.gameObject.AddComponent<CaveGroundMobMotor>();
			}
		}
	}
}

[HarmonyPatch(typeof(SpawnZone), "FindRandomPos")]
internal static class KeepVillagersOutOfCavesPatch
{
	/// <summary>
	/// Priority 0 is Harmony's lowest, so this postfix runs after others and sees their final
	/// result.
	/// </summary>
	[HarmonyPriority(0)]
	private static void Postfix(SpawnZone __instance, ref Vector3 __result)
	{
		// Acts only on a non-zero result from a villager MobZone, where the point or 0.8 units
		// above it lies inside a cave.
		if (__result == Vector3.zero || !(__instance is MobZone zone) || !CaveNetwork.IsVillagerType(zone.mobType) || (!CaveNetwork.IsInside(__result) && !CaveNetwork.IsInside(__result + Vector3.up * 0.8f)))
		{
			return;
		}
		Vector3 requested = __result;
		__result = Vector3.zero;
		// Makes up to 16 random tries within roamDistance, casting down from y=200 over 500 units
		// on the zone's ground mask. The first hit that is clear of caves wins, and if none is
		// found the result stays zero.
		for (int i = 0; i < 16; i++)
		{
			Vector2 offset = UnityEngine.Random.insideUnitCircle * zone.roamDistance;
			Vector3 origin = zone.transform.position + new Vector3(offset.x, 0f, offset.y);
			origin.y = 200f;
			if (Physics.Raycast(origin, Vector3.down, out var hitInfo, 500f, (int)zone.whatIsGround, QueryTriggerInteraction.Ignore) && !CaveNetwork.IsInside(hitInfo.point) && !CaveNetwork.IsInside(hitInfo.point + Vector3.up * 0.8f))
			{
				__result = hitInfo.point;
				break;
			}
		}
		Plugin.Log.LogWarning((__result == Vector3.zero) ? $"Rejected cave villager spawn for zone {zone.id} at {requested}; no safe surface point was found." : $"Relocated cave villager spawn for zone {zone.id} from {requested} to {__result}.");
	}
}

[HarmonyPatch(typeof(GameManager), "Awake")]
internal static class ExpandedWorldSetupPatch
{
	private static void Postfix(GameManager __instance)
	{
		// Clears the per-world state before anything else in the world is set up.
		RunSaveService.ResetForNewWorld();
		CaveNetwork.Reset();
		BiomeExpansion.Reset();
		if (WorldGenerationRuntime.Expanded || Plugin.Settings.EnableExpandedIsland.Value)
		{
			float baseMapRadius = 1100f;
			// For example, a chunk size of 241 keeps the radius at 1100, and 482 doubles it to
			// 2200. If the field isn't found, the null-conditional skips the write.
			float chunkScale = MapGenerator.mapChunkSize / 241f;
			AccessTools.Field(typeof(GameManager), "mapRadius")?.SetValue(__instance, baseMapRadius * chunkScale);
		}
	}
}

[HarmonyPatch(typeof(GameManager), "GenerateWorldRoutine")]
internal static class WorldGenerationCompletionPatch
{
	private static void Postfix(ref IEnumerator __result)
	{
		__result = Wrap(__result);
	}

	/// <summary>
	/// Runs the original coroutine step by step and passes each value through. Only after it ends
	/// do the expansion stages, cave validation and final checks run, and each of these can stop
	/// with a failure.
	/// </summary>
	private static IEnumerator Wrap(IEnumerator original)
	{
		if (!WorldGenerationRuntime.ConfigurationValid)
		{
			FailGeneration("World generation settings signature is invalid.");
			yield break;
		}
		while (true)
		{
			bool moved;
			object current = null;
			// C# does not allow yield return inside a try that has a catch, so only MoveNext and
			// Current are wrapped, and the yield happens outside.
			try
			{
				moved = original.MoveNext();
				if (moved)
				{
					current = original.Current;
				}
			}
			catch (Exception ex)
			{
				FailGeneration("Native generation failed: " + ex.Message);
				yield break;
			}
			if (!moved)
			{
				break;
			}
			yield return current;
		}
		if (!BuildExpansionStages())
		{
			WorldGenerationRuntime.CompleteGeneration(success: false);
			yield break;
		}
		// Waits on the enumerator that CaveNetwork.WaitForValidation returns before the final
		// checks.
		yield return CaveNetwork.WaitForValidation();
		bool completed = CompleteWorldStages();
		WorldGenerationRuntime.CompleteGeneration(completed);
		if (completed)
		{
			RunSaveService.OnWorldReady();
		}
	}

	private static void FailGeneration(string reason)
	{
		// The live checkpoint is invalidated and the failure written to the audit before
		// generation is marked as failed.
		RunSaveService.InvalidateLiveCheckpoint(reason);
		CaveAuditMode.WriteFailure(reason);
		WorldGenerationRuntime.CompleteGeneration(success: false);
	}

	private static bool BuildExpansionStages()
	{
		try
		{
			// Biomes are built from the world seed before the caves.
			BiomeExpansion.Build(GameManager.GetSeed());
			CaveNetwork.Build();
			return true;
		}
		catch (Exception ex)
		{
			FailGeneration("World expansion stage failed: " + ex.Message);
			return false;
		}
	}

	private static bool CompleteWorldStages()
	{
		try
		{
			WorldGenerationSettings active = WorldGenerationRuntime.Active;
			// The biome check applies only to expanded worlds that have biomes enabled and a biome
			// percentage total above zero.
			if (WorldGenerationRuntime.Expanded && active.EnableBiomes && active.SnowPercent + active.SwampPercent + active.VolcanoPercent > 0 && (!BiomeExpansion.Built || !string.IsNullOrEmpty(BiomeExpansion.LastError)))
			{
				throw new InvalidOperationException("Requested biomes did not build successfully: " + BiomeExpansion.LastError);
			}
			if (CaveNetwork.TryGetSaveBlockReason(out string reason))
			{
				throw new InvalidOperationException(reason);
			}
			// Disabled counts as acceptable, the same as Passed.
			if (CaveNetwork.BuildResult.State != CaveBuildState.Passed && CaveNetwork.BuildResult.State != CaveBuildState.Disabled)
			{
				throw new InvalidOperationException("Cave validation is incomplete.");
			}
			WorldSpawnSafety.Audit();
			TextureOverrideService.ApplyAll();
			ArmorVisualAuditController.Begin();
			return true;
		}
		catch (Exception ex)
		{
			FailGeneration("World completion failed: " + ex.Message);
			return false;
		}
	}
}

/// <summary>
/// Places a boss statue at a cave arena and, on the host, spawns the boss there once cave and save
/// state allow it. Initialize must be called before Start runs: otherwise initialized is false, and
/// the spawn loop ends at once.
/// </summary>
internal sealed class CaveGolitahEncounter : MonoBehaviour
{
	private Vector3 arena;

	private bool initialized;

	private bool spawned;

	private int encounterId = -1;

	internal void Initialize(Vector3 position)
	{
		arena = position;
		encounterId = CaveNetwork.RegisterEncounter("Central Combat Chamber", position);
		initialized = true;
		CreateBossStatue();
	}

	private void CreateBossStatue()
	{
		// A statue that already exists is reused, so calling this again adds no duplicate.
		if (transform.Find("Golitah Boss Statue") != null)
		{
			return;
		}
		GameObject statue = new GameObject("Golitah Boss Statue");
		statue.transform.SetParent(transform, false);
		statue.transform.position = arena;
		Material bodyMaterial = new Material(Shader.Find("Standard"))
		{
			color = new Color(0.42f, 0.035f, 0.025f)
		};
		Material eyeMaterial = new Material(Shader.Find("Standard"))
		{
			color = new Color(1f, 0.06f, 0.015f)
		};
		GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
		body.name = "Golitah Statue Body";
		body.transform.SetParent(statue.transform, false);
		body.transform.localPosition = new Vector3(0f, 2.2f, 0f);
		body.transform.localScale = new Vector3(3.5f, 4.4f, 2.4f);
		body.GetComponent<Renderer>().sharedMaterial = bodyMaterial;
		// Removing the colliders leaves the statue as a visual object only.
		UnityEngine.Object.Destroy(body.GetComponent<Collider>());
		// With i set to -1 and then 1, this places two eyes at x = ±0.75.
		for (int i = -1; i <= 1; i += 2)
		{
			GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			eye.name = "Golitah Statue Ember Eye";
			eye.transform.SetParent(statue.transform, false);
			eye.transform.localPosition = new Vector3(i * 0.75f, 3.05f, -1.22f);
			eye.transform.localScale = Vector3.one * 0.42f;
			eye.GetComponent<Renderer>().sharedMaterial = eyeMaterial;
			UnityEngine.Object.Destroy(eye.GetComponent<Collider>());
		}
		statue.AddComponent<GolitahStatueMarker>();
	}

	private IEnumerator Start()
	{
		while (initialized && !spawned && !RunSaveService.WasRemovedAtLoad(encounterId))
		{
			yield return new WaitForSecondsRealtime(0.5f);
			TrySpawn();
		}
	}

	private void TrySpawn()
	{
		// Spawning waits for the host, an unblocked restore, a passed cave build and loaded mob
		// managers. It also waits for a cave target from BiomeSpawnPolicy when that policy is
		// enabled, and an encounter removed at load never spawns.
		if (spawned || !LocalClient.serverOwner || RunSaveService.RestoreBlocked || RunSaveService.WasRemovedAtLoad(encounterId) || CaveNetwork.BuildResult.State != CaveBuildState.Passed || MobSpawner.Instance?.allMobs == null || MobManager.Instance == null || (BiomeSpawnPolicy.Enabled && BiomeSpawnPolicy.CaveTarget(arena) == null))
		{
			return;
		}
		// The fallback is the first non-boss mob type whose name contains "golem" or "chunk",
		// ignoring case.
		MobType golitahType = NewMonsterRegistry.Get(ReforgedMobKind.Golitah) ?? MobSpawner.Instance.allMobs.FirstOrDefault((MobType value) => value != null && !value.boss && ((value.name ?? string.Empty).IndexOf("golem", StringComparison.OrdinalIgnoreCase) >= 0 || (value.name ?? string.Empty).IndexOf("chunk", StringComparison.OrdinalIgnoreCase) >= 0));
		if (golitahType?.mobPrefab == null)
		{
			return;
		}
		Vector3 standPosition = arena + Vector3.up * 0.08f;
		// The mob first spawns on the NavMesh near the closest entrance and is then moved to the
		// arena. Without entrances or a NavMesh point within 120 units, the spawn is retried
		// later.
		Transform nearestEntrance = CaveNetwork.Entrances.OrderBy((Transform value) => (value.position - arena).sqrMagnitude).FirstOrDefault();
		if (nearestEntrance == null || !NavMesh.SamplePosition(nearestEntrance.position, out var hit, 120f, -1))
		{
			return;
		}
		int mobId = MobManager.Instance.GetNextId();
		try
		{
			// The finally block clears the flag even if the spawn throws or returns early.
			CaveSpawnContext.RelocatingGroundMob = true;
			MobSpawner.Instance.ServerSpawnNewMob(mobId, golitahType.id, hit.position, 1f, 1f);
			if (!MobManager.Instance.mobs.TryGetValue(mobId, out var mob) || mob == null)
			{
				return;
			}
			// SetPosition goes through CaveMobPositionPatch, which attaches the motor when this
			// point is inside the cave.
			mob.SetPosition(standPosition);
			ServerSend.MobMove(mobId, standPosition);
		}
		finally
		{
			CaveSpawnContext.RelocatingGroundMob = false;
		}
		// This line is only reached after a successful spawn. Early returns leave spawned false,
		// so the Start loop tries again.
		spawned = true;
		StartCoroutine(AttachMarker(mobId));
	}

	private IEnumerator AttachMarker(int id)
	{
		// Waits one frame before reading the mob back from MobManager.
		yield return null;
		if (!((MobManager.Instance?.mobs != null) && MobManager.Instance.mobs.TryGetValue(id, out var mob) && mob != null))
		{
			spawned = false;
			yield break;
		}
		// The encounter id goes with the spawned mob.
		mob.gameObject.AddComponent<GolitahMarker>().EncounterId = encounterId;
	}
}

/// <summary>
/// Adds a map marker the first time any statue renderer's bounds fall inside the main camera's
/// frustum, and removes that marker when the statue is destroyed.
/// </summary>
internal sealed class GolitahStatueMarker : MonoBehaviour
{
	private Map.MapMarker marker;

	private Renderer[] renderers;

	private void Awake()
	{
		renderers = GetComponentsInChildren<Renderer>(true);
	}

	private void Update()
	{
		if (marker == null && Map.Instance != null && Camera.main != null && renderers != null)
		{
			Plane[] planes = GeometryUtility.CalculateFrustumPlanes(Camera.main);
			if (renderers.Any((Renderer renderer) => renderer != null && GeometryUtility.TestPlanesAABB(planes, renderer.bounds)))
			{
				marker = Map.Instance.AddMarker(transform, (Map.MarkerType)3, (Texture)null, new Color(1f, 0.05f, 0.02f), "<size=50%>Goliath", 0.95f);
			}
		}
	}

	private void OnDestroy()
	{
		if (marker != null && Map.Instance != null)
		{
			Map.Instance.RemoveMarker(marker);
		}
	}
}
