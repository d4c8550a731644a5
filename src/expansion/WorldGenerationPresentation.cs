/*
 * Keeps the local player from staying stuck under the terrain surface by moving them back on top
 * of it. Every 0.15 seconds of unscaled time it casts a ray straight down through the cached
 * terrain collider at the player's horizontal position and compares the player's height with the
 * hit point. Any ineligible state clears the shared belowSince timer: not playing, dead, inside a
 * cave, or over water. A cliff drop must then persist before the player is snapped up, provided
 * the ground there is flat enough and has headroom.
 */
using UnityEngine;

namespace MuckReforged
{
    [DefaultExecutionOrder(20010)]
    internal sealed class WorldFloorRecoveryController : MonoBehaviour
    {
        private float nextCheck;
        private World previousWorld;
        private PlayerMovement previousPlayer;
        /// <summary>
        /// Unscaled time when the player was first seen below ground, or -1 when no drop is
        /// pending.
        /// </summary>
        private float belowSince = -1f;
        private void Update()
        {
            if (Time.unscaledTime < nextCheck) return; nextCheck = Time.unscaledTime + 0.15f;
            PlayerMovement player = PlayerMovement.Instance;
            // A new world or player instance restarts detection so a timer from the previous one
            // cannot trigger a move.
            if (previousWorld != World.Instance || previousPlayer != player) { previousWorld = World.Instance; previousPlayer = player; belowSince = -1f; }
            if (GameManager.state != GameManager.GameState.Playing || World.Instance == null || player == null || PlayerStatus.Instance == null || PlayerStatus.Instance.IsPlayerDead()) { belowSince = -1f; return; }
            MeshCollider terrain = TerrainColliderCache.Display?.meshCollider;
            if (terrain == null) { belowSince = -1f; return; }
            Vector3 position = player.transform.position;
            if (CaveNetwork.IsInside(position)) { belowSince = -1f; return; }
            // Starting 10 units above the collider's top with a length of its height plus 20 makes
            // the ray span the whole terrain.
            Ray ray = new Ray(new Vector3(position.x, terrain.bounds.max.y + 10f, position.z), Vector3.down);
            RaycastHit hit;
            if (!terrain.Raycast(ray, out hit, terrain.bounds.size.y + 20f) || CaveNetwork.IsInside(hit.point)) { belowSince = -1f; return; }
            bool water = WorldUtility.WorldHeightToBiome(hit.point.y) == TextureData.TerrainType.Water;
            // For example, ground hit at y 12 and player at y 6 is 6 below, past the 5.5 margin,
            // so it counts as a cliff drop.
            bool cliff = !water && position.y < hit.point.y - 5.5f;
            bool lower = position.y < -220f;
            if (!cliff && !lower) { belowSince = -1f; return; }
            // The first detection only records the time. A cliff drop then needs 0.55 seconds,
            // while falling below -220 recovers on the next check.
            if (belowSince < 0f) { belowSince = Time.unscaledTime; return; }
            if (!lower && Time.unscaledTime - belowSince < 0.55f) return;
            Vector3 safe = hit.point + Vector3.up * 1.25f;
            // Requires a slope with normal.y of at least 0.55 and an empty capsule above the
            // target, tested on every layer except layer 2, ignoring triggers.
            bool clear = !water && hit.normal.y >= 0.55f && !Physics.CheckCapsule(safe + Vector3.up * 0.35f, safe + Vector3.up * 1.65f, 0.34f, ~4, QueryTriggerInteraction.Ignore);
            if (!clear) { belowSince = -1f; return; }
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.position = safe; }
            // SyncTransforms pushes the new position to physics at once so later queries see it.
            player.transform.position = safe; Physics.SyncTransforms(); belowSince = -1f;
            ReforgedRuntime.Instance?.Notify(LocalizationService.Ui("ui_floor_recovery"), 3f);
        }
    }
}
