/*
 * Keeps the local player from staying sunk below the terrain surface. A Harmony prefix builds
 * meshes with 32-bit indices when they have more than 65535 vertices. The controller runs a check
 * at most every 0.2 s of unscaled time and records a safe standing point on terrain. When terrain
 * lies more than 0.85 above the player, or the player has fallen far below zero or the water, it
 * moves the player onto that terrain or back to the saved point. Checks then pause for 1.5 s.
 * TerrainColliderCache supplies the MapDisplay mesh collider as a second source of surface height.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MuckReforged
{
    internal static class TerrainColliderCache
    {
        private static MapDisplay display;
        /// <summary>
        /// The lookup is cached, but Unity's null check on a destroyed MapDisplay makes it search
        /// the scene again.
        /// </summary>
        internal static MapDisplay Display => display != null ? display : display = UnityEngine.Object.FindObjectOfType<MapDisplay>();
        internal static MeshCollider Collider => Display != null ? Display.meshCollider : null;
    }

    [HarmonyPatch(typeof(MeshData), "CreateMesh")]
    internal static class TerrainMeshIndexPatch
    {
        /// <summary>
        /// A null or small vertex array returns true and lets the original CreateMesh run. A
        /// 256x256 grid has 65536 vertices, so it takes this path instead, and the original is
        /// skipped.
        /// </summary>
        private static bool Prefix(MeshData __instance, ref Mesh __result)
        {
            Vector3[] vertices = __instance.vertices;
            if (vertices == null || vertices.Length <= 65535) return true;
            Mesh mesh = new Mesh();
            // The index format is set before the vertices and triangles are assigned, because
            // 16-bit indices cannot address past vertex 65535.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.triangles = __instance.triangles;
            mesh.uv = __instance.uvs;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            __result = mesh;
            return false;
        }
    }

    internal sealed class TerrainSafetyController : MonoBehaviour
    {
        /// <summary>
        /// Together with safeWorld and safePlayer, this ties the saved point to one scene, world
        /// and player; a change in any of them discards the point.
        /// </summary>
        private int safeScene = -1;
        private float nextCheck;
        private float lastRecovery;
        private float nextSafeCapture;
        private Vector3 lastSafePosition;
        private bool hasSafePosition;
        private World safeWorld;
        private PlayerMovement safePlayer;

        private void Awake()
        {
            if (GetComponent<WorldFloorRecoveryController>() == null) gameObject.AddComponent<WorldFloorRecoveryController>();
        }

        private void Update()
        {
            // Throttles the check to every 0.2 s, and gives each recovery a 1.5 s grace period.
            if (Time.unscaledTime < nextCheck || Time.unscaledTime - lastRecovery < 1.5f) return;
            nextCheck = Time.unscaledTime + 0.2f;
            PlayerMovement player = PlayerMovement.Instance;
            if (player == null || PlayerStatus.Instance == null || PlayerStatus.Instance.IsPlayerDead()) { hasSafePosition = false; return; }
            if (GameManager.state != GameManager.GameState.Playing || World.Instance == null) return;
            Vector3 position = player.transform.position;
            int scene = SceneManager.GetActiveScene().handle;
            if (scene != safeScene || safeWorld != World.Instance || safePlayer != player)
            {
                safeScene = scene;
                safeWorld = World.Instance;
                safePlayer = player;
                hasSafePosition = false;
            }
            float waterSurface = World.Instance?.water != null ? World.Instance.water.position.y : float.NegativeInfinity;
            int groundLayer = LayerMask.NameToLayer("Ground");
            // If the Ground layer is missing, -1 - 4 (~4) takes every layer except layer 2, which
            // is Unity's Ignore Raycast layer.
            int layerMask = groundLayer >= 0 ? 1 << groundLayer : -1 - 4;
            // Track only actual terrain under a valid player. Do not snapshot mid-air falls or stale saves.
            if (Time.unscaledTime >= nextSafeCapture && !CaveNetwork.IsInside(position) && Physics.Raycast(position + Vector3.up * 0.35f, Vector3.down, out RaycastHit ownFloor, 3.5f, layerMask, QueryTriggerInteraction.Ignore) && IsTerrainSurface(ownFloor.collider) && Vector3.Dot(ownFloor.normal, Vector3.up) > 0.55f && ownFloor.point.y > waterSurface + 0.2f)
            {
                // A point is saved only when the floor is terrain, faces up (dot > 0.55), sits
                // above the water and lies outside the caves.
                lastSafePosition = ownFloor.point + Vector3.up * 1.15f;
                hasSafePosition = true;
                nextSafeCapture = Time.unscaledTime + 0.2f;
            }
            // In an emergency the saved point may be used even when no terrain is found above the
            // player.
            bool emergency = position.y < -20f || position.y < waterSurface - 18f;
            // A player standing inside the generated cave network is valid and must never
            // be raised onto the surface, even below the shallow original MapDisplay mesh.
            if (CaveNetwork.IsInside(position)) return;
            // The cast runs from 96 above the player to 124 below, and the highest upward-facing
            // terrain hit outside the caves is kept.
            RaycastHit hit = Physics.RaycastAll(position + Vector3.up * 96f, Vector3.down, 220f, layerMask, QueryTriggerInteraction.Ignore)
                .Where(candidate => candidate.collider != null && IsTerrainSurface(candidate.collider) && Vector3.Dot(candidate.normal, Vector3.up) > 0.55f && !CaveNetwork.IsInside(candidate.point))
                .OrderByDescending(candidate => candidate.point.y).FirstOrDefault();
            MeshCollider terrain = TerrainColliderCache.Collider;
            if (terrain != null)
            {
                // The ray starts 10 above the map mesh. Its length covers the mesh height plus the
                // player's distance from the mesh bottom, so a deeply sunk player is still
                // reached; a higher hit replaces the first one.
                Ray ray = new Ray(new Vector3(position.x, terrain.bounds.max.y + 10f, position.z), Vector3.down);
                if (terrain.Raycast(ray, out RaycastHit surface, terrain.bounds.size.y + Mathf.Abs(position.y - terrain.bounds.min.y) + 100f) && !CaveNetwork.IsInside(surface.point) && (hit.collider == null || surface.point.y > hit.point.y))
                    hit = surface;
            }
            // For a player at y=5 and a surface at y=5.5, nothing happens, since 5.5 <= 5.85. In
            // an emergency with a saved point, hit is cleared so that the saved point is used.
            if (hit.collider == null || hit.point.y <= position.y + 0.85f)
            {
                if (!emergency || !hasSafePosition) return; hit = default;
            }
            if (hit.collider != null && hit.point.y <= waterSurface + 0.2f && !emergency) return;
            Rigidbody body = player.GetComponent<Rigidbody>();
            Vector3 safe = hit.collider != null ? hit.point + Vector3.up * 1.15f : lastSafePosition;
            if (safe.y <= waterSurface + 0.2f) { if (!hasSafePosition) return; safe = lastSafePosition; }
            // If a capsule 0.35 to 1.65 above the target, radius 0.34, overlaps anything on the
            // mask, the move is skipped until a later check.
            if (Physics.CheckCapsule(safe + Vector3.up * 0.35f, safe + Vector3.up * 1.65f, 0.34f, layerMask, QueryTriggerInteraction.Ignore)) return;
            // Zeroing the velocities stops the fall momentum from carrying over, and
            // SyncTransforms lets physics see the new position at once.
            if (body != null) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.position = safe; }
            player.transform.position = safe;
            Physics.SyncTransforms();
            lastRecovery = Time.unscaledTime;
            ReforgedRuntime.Instance?.Notify(LocalizationService.Ui("ui_terrain_corrected"), 2.5f);
            Plugin.Log.LogWarning($"Recovered player from a surface terrain depression at {position} -> {safe}.");
        }

        /// <summary>
        /// The checks run in order. A TerrainCollider type or a MapDisplay parent is accepted
        /// first. After that, name rules apply: "GroundRock" is rejected because "rock" is tested
        /// before "ground".
        /// </summary>
        private static bool IsTerrainSurface(Collider collider)
        {
            if (collider == null) return false;
            if (collider.GetType().Name.Equals("TerrainCollider", StringComparison.Ordinal)) return true;
            if (collider.GetComponentInParent<MapDisplay>() != null) return true;
            string name = collider.name ?? string.Empty;
            if (name.IndexOf("cave", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (name.IndexOf("tree", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("house", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("structure", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("camp", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return name.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("land", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
