/*
 * Builds and runs a replacement cave network held in static state. Build checks that caves are
 * requested and records native cave positions. It then places distant surface entrances, carves
 * and clears them, builds the shared network and a grid index of volumes, moves ore, adds treasure
 * chambers and controller components, and records the geometry in BuildResult. Any exception
 * during Build rolls back meshes, registrations and the root object, then marks the build failed,
 * which blocks saving through TryGetSaveBlockReason. Once built, IsInside answers containment
 * queries from the grid, and UpdateWaterVisibility uses it to hide water and blend visuals. Reset
 * undoes all of this and must run before Build can succeed again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace MuckReforged {
    internal static partial class CaveNetwork {
        /// <summary>
        /// Gate for IsInside and UpdateWaterVisibility; set only after the volume index is rebuilt,
        /// and cleared by RollbackBuild and Reset.
        /// </summary>
        private static bool built;
        private static List<int>[] NavigationEdges;
        /// <summary>
        /// Side length of the square XZ cells keyed in VolumeCells; a point at x 130, z -10 floors
        /// to cell (2, -1).
        /// </summary>
        private const float VolumeCellSize = 64f;
        /// <summary>
        /// True while water renderers are forced off; waterHideUntil is the unscaled time until
        /// which they stay hidden after the player last qualified.
        /// </summary>
        private static bool waterHidden;
        private static float waterHideUntil;
        /// <summary>
        /// Blend value damped towards a 0 to 1 target by UpdateVisualBlend, with
        /// visualBlendVelocity as the SmoothDamp state.
        /// </summary>
        private static float visualBlend;
        private static float visualBlendVelocity;
        /// <summary>
        /// Result of IsLocalInside, valid only while cachedInsideFrame equals Time.frameCount;
        /// setting that frame to -1 forces a fresh check.
        /// </summary>
        private static bool cachedInside;
        private static GameObject networkRoot;
        private static MeshFilter terrainFilter;
        private static MeshCollider terrainCollider;
        /// <summary>
        /// Terrain meshes captured before carving so RollbackBuild can put them back.
        /// </summary>
        private static Mesh originalTerrainVisual;
        private static Mesh originalTerrainCollision;
        private static bool integrityAuditReady;
        private static int lastEmergencyFloors;
        private static int lastBlockedCapsules;
        private static int navigationComponentCount;
        private static int navigationPhysicsChecks;
        private static int[] RoutePrevious;

        /// <summary>
        /// Computes containment at most once per frame and is false whenever there is no local
        /// player.
        /// </summary>
        internal static bool IsLocalInside {
            get {
                if (cachedInsideFrame == Time.frameCount) return cachedInside;
                cachedInsideFrame = Time.frameCount;
                cachedInside = PlayerMovement.Instance != null && IsInside(PlayerMovement.Instance.transform.position);
                return cachedInside;
            }
        }

        /// <summary>
        /// Skips entrance transforms that Unity reports as destroyed.
        /// </summary>
        internal static IEnumerable<Transform> Entrances => SurfaceEntrances.Where(delegate(Transform value) { return value != null; });
        /// <summary>
        /// True only when the build passed validation and the local player is inside a volume.
        /// </summary>
        internal static bool IsLocalValidatedInside => BuildResult.State == CaveBuildState.Passed && IsLocalInside;
        /// <summary>
        /// Audit-only path that judges containment from a camera eye instead of the player and
        /// writes it into the per-frame cache. It snaps the blend to 0 or 1 with no damping before
        /// updating water.
        /// </summary>
        internal static void ApplyAuditCameraEnvironment(Vector3 eye) {
            if (!CaveAuditMode.WorldExpansionAuditRequested) return;
            cachedInside = IsInside(eye);
            cachedInsideFrame = Time.frameCount;
            visualBlend = cachedInside ? 1f : 0f;
            visualBlendVelocity = 0f;
            UpdateWaterVisibility();
        }

        /// <summary>
        /// Invalidates the cached frame so the next IsLocalInside call re-evaluates from the
        /// player, zeroes the blend and brings the water back.
        /// </summary>
        internal static void ClearAuditCameraEnvironment() {
            if (!CaveAuditMode.WorldExpansionAuditRequested) return;
            cachedInsideFrame = -1;
            visualBlend = visualBlendVelocity = 0f;
            RestoreWaterRenderers();
        }
        /// <summary>
        /// Returns a copied array, so callers can enumerate it while encounters are being
        /// registered.
        /// </summary>
        internal static IEnumerable<int> EncounterIds => OwnedEncounterIds.ToArray();
        internal static bool OwnsTreasure(int id) => OwnedChestIds.Contains(id);
        internal static float VisualBlend => visualBlend;

        /// <summary>
        /// Acts only on structures whose nearest live entrance is less than 25 units away
        /// horizontally. For those it tries up to 32 points fanned around the direction from that
        /// entrance to the structure, returning the first firm, dry, gentle ground that is at least
        /// 26 units from every entrance.
        /// </summary>
        internal static bool TryRelocateStructureOutsideEntrance(Vector3 original, LayerMask groundMask, out RaycastHit safeGround) {
            safeGround = default(RaycastHit);
            Transform entrance = SurfaceEntrances.Where(delegate(Transform value) { return value != null; }).OrderBy(delegate(Transform value) { return HorizontalDistance(value.position, original); }).FirstOrDefault();
            if (entrance == null || HorizontalDistance(entrance.position, original) >= 25f) return false;
            // Outward radial direction from the world origin through the entrance, with forward as
            // the fallback when the entrance sits on the vertical axis.
            Vector3 entranceOut = new Vector3(entrance.position.x, 0f, entrance.position.z).normalized;
            if (entranceOut.sqrMagnitude < .1f) entranceOut = Vector3.forward;
            Vector3 originDirection = new Vector3(original.x - entrance.position.x, 0f, original.z - entrance.position.z).normalized;
            if (originDirection.sqrMagnitude < .1f) originDirection = entranceOut;
            // Seeding from the position rounded to one decimal, XOR the world seed, gives the same
            // structure the same jitter on every run.
            int seed = StableHash(string.Format("{0:0.0}|{1:0.0}", original.x, original.z)) ^ GameManager.GetSeed();
            for (int attempt = 0; attempt < 32; attempt++) {
                float side = attempt % 2 == 0 ? 1f : -1f;
                // Attempts alternate sides and widen by 18 degrees every two tries: attempt 0
                // gives 0, attempt 1 gives -18, attempt 2 gives +18, attempt 3 gives -36, each
                // plus a seeded jitter scaled by 7 degrees.
                float angle = side * ((attempt + 1) / 2) * 18f + (Noise01(attempt, 881, seed) - .5f) * 7f;
                Vector3 direction = Quaternion.Euler(0f, angle, 0f) * originDirection;
                // Distance cycles through 30, 36, 42 and 48 units as the attempt number goes up.
                float distance = 30f + attempt % 4 * 6f;
                RaycastHit ground;
                if (!StructureOrientationFixes.TryTerrainBelow(entrance.position + direction * distance, groundMask, out ground)) continue;
                // A normal dot of .62 rejects slopes steeper than about 52 degrees.
                if (WorldUtility.WorldHeightToBiome(ground.point.y) == TextureData.TerrainType.Water || Vector3.Dot(ground.normal, Vector3.up) < .62f) continue;
                if (SurfaceEntrances.Any(delegate(Transform value) { return value != null && HorizontalDistance(value.position, ground.point) < 26f; })) continue;
                safeGround = ground;
                return true;
            }
            return false;
        }

        /// <summary>
        /// RollbackBuild runs before the owned ID sets and terrain references are cleared, because
        /// it needs both to restore meshes and unregister objects.
        /// </summary>
        internal static void Reset() {
            CaveSurfaceFogPatch.RestoreNow();
            RollbackBuild();
            ClearOrePlacementQueries();
            OwnedResourceIds.Clear();
            OwnedChestIds.Clear();
            OwnedEncounterIds.Clear();
            NativeCavePositions.Clear();
            ChamberFloors.Clear();
            ExteriorRoutes.Clear();
            terrainFilter = null;
            terrainCollider = null;
            originalTerrainVisual = null;
            originalTerrainCollision = null;
            // Resetting the state out of Failed is what lets a later Build call proceed.
            BuildResult = Requested ? CaveBuildResult.Building(WorldGenerationRuntime.Active.CaveCount) : CaveBuildResult.Disabled();
            built = false;
            SurfaceEntrances.Clear();
            Volumes.Clear();
            PlacedOres.Clear();
            IntegritySamples.Clear();
            NavigationNodes.Clear();
            NavigationLinks.Clear();
            NavigationEdges = null;
            VolumeCells.Clear();
            cachedInsideFrame = -1;
            cachedInside = false;
            integrityAuditReady = false;
            lastEmergencyFloors = 0;
            lastBlockedCapsules = 0;
            navigationComponentCount = 0;
            visualBlend = 0f;
            visualBlendVelocity = 0f;
            waterHideUntil = 0f;
            // RestoreWaterRenderers leaves permanently suppressed colliders off, so the loop below
            // is the only place they are re-enabled.
            RestoreWaterRenderers();
            foreach (Collider collider in PermanentWaterColliderSuppressions) {
                if (collider != null) collider.enabled = true;
            }
            PermanentWaterColliderSuppressions.Clear();
            DetailedMapService.ResetLandmarks();
        }

        /// <summary>
        /// Checks only the bucket of the cell containing the point, so a volume counts only where
        /// it appears in that cell's list.
        /// </summary>
        internal static bool IsInside(Vector3 point) {
            if (!built) return false;
            // FloorToInt rather than a cast keeps negative coordinates in the right cell: -10 / 64
            // floors to -1, not 0.
            Vector2Int key = new Vector2Int(Mathf.FloorToInt(point.x / VolumeCellSize), Mathf.FloorToInt(point.z / VolumeCellSize));
            List<CaveVolume> bucket;
            if (!VolumeCells.TryGetValue(key, out bucket)) return false;
            for (int i = 0; i < bucket.Count; i++) if (bucket[i].Contains(point)) return true;
            return false;
        }

        /// <summary>
        /// Matches case-insensitively on Woodman or Trader in the type name, or on a
        /// WoodmanBehaviour anywhere under the mob prefab.
        /// </summary>
        internal static bool IsVillagerType(MobType type) {
            if (type == null) return false;
            string name = type.name ?? string.Empty;
            return name.IndexOf("Woodman", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Trader", StringComparison.OrdinalIgnoreCase) >= 0 || (type.mobPrefab != null && type.mobPrefab.GetComponentInChildren<WoodmanBehaviour>() != null);
        }

        /// <summary>
        /// Hides water while the player is inside a volume or near an entrance, and keeps it hidden
        /// for 1.5 unscaled seconds after they leave. This avoids flicker at the boundary.
        /// </summary>
        internal static void UpdateWaterVisibility() {
            if (!built) {
                if (waterHidden) RestoreWaterRenderers();
                return;
            }

            UpdateVisualBlend();
            Vector3 player = PlayerMovement.Instance != null ? PlayerMovement.Instance.transform.position : Vector3.zero;
            // Passing the current hidden flag selects the larger occlusion box once water is
            // already hidden, giving hysteresis between hiding and restoring.
            bool insideEntrance = PlayerMovement.Instance != null && IsWithinEntranceOcclusion(player, waterHidden);
            bool shouldHide = IsLocalInside || insideEntrance;
            if (shouldHide) waterHideUntil = Time.unscaledTime + 1.5f;
            // Stays hidden while the deadline has not passed, even on calls where the player no
            // longer qualifies.
            bool visibilityTargetIsHidden = shouldHide || (waterHidden && Time.unscaledTime < waterHideUntil);
            if (visibilityTargetIsHidden && !waterHidden) {
                Renderer[] renderers = World.Instance?.water?.GetComponentsInChildren<Renderer>(true) ?? Array.Empty<Renderer>();
                foreach (Renderer renderer in renderers) {
                    if (renderer == null) continue;
                    // Original state is captured only the first time a renderer is seen, so a
                    // second hide cannot record the already-disabled state as the original.
                    if (!WaterRendererStates.ContainsKey(renderer)) WaterRendererStates[renderer] = new WaterRendererState { Enabled = renderer.enabled, ForceRenderingOff = renderer.forceRenderingOff };
                    renderer.enabled = false;
                    renderer.forceRenderingOff = true;
                }
                waterHidden = true;
            } else if (!visibilityTargetIsHidden && waterHidden) {
                RestoreWaterRenderers();
            }
        }

        /// <summary>
        /// Tests the player against a box in each entrance's frame: depth along the inward axis,
        /// absolute sideways offset, and height relative to the entrance. Unexpanded, the box is
        /// depth -1.8 to 30, lateral 9.2, and height -20 to 7.
        /// </summary>
        private static bool IsWithinEntranceOcclusion(Vector3 player, bool expanded) {
            float behind = expanded ? -5.5f : -1.8f, through = expanded ? 36f : 30f, lateral = expanded ? 11.5f : 9.2f, above = expanded ? 9f : 7f, below = expanded ? -24f : -20f;
            foreach (Transform entrance in SurfaceEntrances) {
                if (entrance == null) continue;
                // Inward points from the entrance horizontally towards the map centre.
                Vector3 inward = new Vector3(-entrance.position.x, 0f, -entrance.position.z).normalized;
                if (inward.sqrMagnitude < .1f) inward = Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, inward).normalized;
                Vector3 delta = player - entrance.position;
                float depth = Vector3.Dot(delta, inward), offAxis = Mathf.Abs(Vector3.Dot(delta, side));
                if (depth >= behind && depth <= through && offAxis <= lateral && delta.y <= above && delta.y >= below) return true;
            }
            return false;
        }

        /// <summary>
        /// The target is zero outside volumes. Inside, it is the larger of how far the player is
        /// horizontally from the nearest entrance and how far they are below the highest one. At
        /// 17.5 units away, approach is (17.5 - 4) / 27 = 0.5; at 12 units down, descent is (12 -
        /// 3) / 18 = 0.5.
        /// </summary>
        private static void UpdateVisualBlend() {
            float target = 0f;
            if (built && PlayerMovement.Instance != null && IsLocalInside) {
                Vector3 player = PlayerMovement.Instance.transform.position;
                float horizontal = float.MaxValue;
                float vertical = 0f;
                foreach (Transform entrance in SurfaceEntrances) {
                    if (entrance == null) continue;
                    horizontal = Mathf.Min(horizontal, new Vector2(player.x - entrance.position.x, player.z - entrance.position.z).magnitude);
                    vertical = Mathf.Max(vertical, entrance.position.y - player.y);
                }
                // With no live entrance, 32 units places approach past its upper bound, so the
                // target becomes 1.
                if (horizontal == float.MaxValue) horizontal = 32f;
                float approach = Mathf.InverseLerp(4f, 31f, horizontal);
                float descent = Mathf.InverseLerp(3f, 21f, vertical);
                target = Mathf.Clamp01(Mathf.Max(approach, descent));
            }

            // Uses a smooth time of 0.82 s and a maximum speed of 2.2 per second; the delta is
            // floored at 0.001 so a zero frame time still advances.
            visualBlend = Mathf.SmoothDamp(visualBlend, target, ref visualBlendVelocity, 0.82f, 2.2f, Mathf.Max(0.001f, Time.unscaledDeltaTime));
            // Snaps the residual tail to exactly zero so the blend settles instead of decaying
            // forever.
            if (target <= 0f && visualBlend < 0.001f) {
                visualBlend = 0f;
                visualBlendVelocity = 0f;
            }
        }

        /// <summary>
        /// Puts back every recorded renderer state and every collider state that is not a permanent
        /// suppression. It then empties both maps so the next hide captures fresh originals.
        /// </summary>
        private static void RestoreWaterRenderers() {
            foreach (KeyValuePair<Renderer, WaterRendererState> entry in WaterRendererStates) {
                if (entry.Key != null) {
                    entry.Key.enabled = entry.Value.Enabled;
                    entry.Key.forceRenderingOff = entry.Value.ForceRenderingOff;
                }
            }
            foreach (KeyValuePair<Collider, WaterColliderState> entry in WaterColliderStates) {
                if (entry.Key != null && !PermanentWaterColliderSuppressions.Contains(entry.Key)) entry.Key.enabled = entry.Value.Enabled;
            }
            WaterRendererStates.Clear();
            WaterColliderStates.Clear();
            waterHidden = false;
            waterHideUntil = 0f;
        }

        /// <summary>
        /// Disables non-trigger water colliders that are flat and wide: at most 4 units tall and at
        /// least 30 units on both X and Z. Once added to the permanent set, only Reset turns them
        /// back on.
        /// </summary>
        private static void SuppressFlatWaterColliders() {
            Transform water = World.Instance?.water;
            if (water == null) return;
            foreach (Collider collider in water.GetComponentsInChildren<Collider>(true)) {
                if (collider == null || collider.isTrigger || PermanentWaterColliderSuppressions.Contains(collider)) continue;
                Bounds bounds = collider.bounds;
                if (bounds.size.y > 4f || bounds.size.x < 30f || bounds.size.z < 30f) continue;
                if (!WaterColliderStates.ContainsKey(collider)) WaterColliderStates[collider] = new WaterColliderState { Enabled = collider.enabled };
                collider.enabled = false;
                PermanentWaterColliderSuppressions.Add(collider);
            }
        }

        internal static bool Requested => CaveExpansionPlan.Requested(WorldGenerationRuntime.Active.GeneratorVersion, WorldGenerationRuntime.Active.EnableCaves, WorldGenerationRuntime.Active.CaveCount);
        private static bool ReleaseSuspended => Plugin.ConnectedCavesSuspended;

        /// <summary>
        /// Needs networkRoot to exist, so it only works during or after Build. IDs come from
        /// StableId(2, n) with n as the registration count, so the order of registration fixes each
        /// ID.
        /// </summary>
        internal static int RegisterEncounter(string name, Vector3 floor) {
            GameObject encounter = new GameObject(name + " Saved Encounter State");
            encounter.transform.SetParent(networkRoot.transform);
            encounter.transform.position = floor;
            int id = CaveExpansionPlan.StableId(2, OwnedEncounterIds.Count);
            // The check runs after the GameObject is created under the root, so on a collision the
            // object stays under the root unregistered.
            if (ResourceManager.Instance.list.ContainsKey(id)) throw new InvalidOperationException("Cave encounter ID collides with an existing resource.");
            encounter.AddComponent<CaveEncounterIdentity>().SetId(id);
            ResourceManager.Instance.AddObject(id, encounter);
            OwnedEncounterIds.Add(id);
            return id;
        }

        /// <summary>
        /// Blocks saving only when caves are requested and the build has not passed; Building
        /// counts as blocked as well as Failed.
        /// </summary>
        internal static bool TryGetSaveBlockReason(out string reason) {
            reason = null;
            if (!Requested) return false;
            if (BuildResult.State == CaveBuildState.Passed) return false;
            reason = "Connected caves: " + BuildResult.State + "; " + BuildResult.Details;
            return true;
        }

        /// <summary>
        /// Polls once per frame for up to 30 seconds of real time, then fails the build if it is
        /// still running.
        /// </summary>
        internal static IEnumerator WaitForValidation() {
            float deadline = Time.realtimeSinceStartup + 30f;
            while (BuildResult.State == CaveBuildState.Building && Time.realtimeSinceStartup < deadline) yield return null;
            if (BuildResult.State == CaveBuildState.Building) FailBuild("Mesh/physics validation timed out; no successful audit was produced.");
        }

        /// <summary>
        /// Records the failure in BuildResult, logs it, writes the audit failure and invalidates
        /// the live save checkpoint, and also sets integrityAuditReady.
        /// </summary>
        private static void FailBuild(string reason) {
            BuildResult = BuildResult.WithFailure(reason);
            integrityAuditReady = true;
            Plugin.Log.LogError("Connected caves failed: " + reason);
            CaveAuditMode.WriteFailure(reason);
            RunSaveService.InvalidateLiveCheckpoint("Connected caves: " + reason);
        }

        internal static void Build() {
            if (!Requested) {
                BuildResult = CaveBuildResult.Disabled();
                return;
            }
            // Runs at most once per reset; after a failure, Build stays inert until Reset moves
            // the state out of Failed.
            if (built || BuildResult.State == CaveBuildState.Failed) return;
            BuildResult = CaveBuildResult.Building(WorldGenerationRuntime.Active.CaveCount);
            if (ReleaseSuspended) {
                FailBuild("Requested cave generation is suspended by the release safety gate.");
                return;
            }
            try {
                // Sorting by x then z makes the cave order, and everything derived from it,
                // independent of the order FindObjectsOfType returns.
                var caves = UnityEngine.Object.FindObjectsOfType<Cave>().OrderBy(delegate(Cave cave) { return cave.transform.position.x; }).ThenBy(delegate(Cave cave) { return cave.transform.position.z; }).ToList();

                // Record real Cave transforms only as a spawn/terrain exclusion. No vanilla mesh, cap,
                // layer, or object is destroyed or moved by the replacement cave network.
                NativeCavePositions.AddRange(caves.Select(delegate(Cave cave) { return cave.transform.position; }));
                MapDisplay display = UnityEngine.Object.FindObjectOfType<MapDisplay>();
                terrainFilter = display?.meshFilter;
                terrainCollider = display?.meshCollider;
                originalTerrainVisual = terrainFilter?.sharedMesh;
                originalTerrainCollision = terrainCollider?.sharedMesh;
                if (originalTerrainVisual == null || originalTerrainCollision == null || !terrainCollider.enabled || ResourceManager.Instance?.list == null || ChestManager.Instance?.chests == null) throw new InvalidOperationException("Terrain or resource/container managers are unavailable.");
                // Takes the first cave renderer's material, falling back to the terrain's own
                // material.
                Material material = caves.Select(delegate(Cave cave) { return cave.GetComponentInChildren<Renderer>()?.sharedMaterial; }).FirstOrDefault(delegate(Material value) { return value != null; }) ?? terrainFilter.GetComponent<Renderer>()?.sharedMaterial;
                if (material == null) throw new InvalidOperationException("No render material is available for cave geometry.");

                networkRoot = new GameObject("Muck Replayable Single Level Connected Caves");
                List<Transform> distantEntrances = new List<Transform>(WorldGenerationRuntime.Active.CaveCount);
                AddDistantEntrances(networkRoot.transform, distantEntrances, material, WorldGenerationRuntime.Active.CaveCount, NativeCavePositions);
                // Anything short of the full count throws into the catch below, so a partial
                // network is never kept.
                if (distantEntrances.Count != WorldGenerationRuntime.Active.CaveCount) {
                    throw new InvalidOperationException(string.Format("Only {0}/{1} safe entrances fit this terrain.", distantEntrances.Count, WorldGenerationRuntime.Active.CaveCount));
                }
                SurfaceEntrances.AddRange(distantEntrances);
                CarveTerrainEntrances(distantEntrances);
                ClearEntranceObstacles(distantEntrances);
                int oreBudget = CaveExpansionPlan.OreBudget(distantEntrances.Count, WorldGenerationRuntime.Active.ResourceDensity);
                List<OreSlotCandidate> oreCandidates = new List<OreSlotCandidate>();
                BuildSharedNetwork(networkRoot.transform, distantEntrances, material, oreCandidates);
                RebuildVolumeIndex();
                // Must be set before MoveOreNodes, since IsInside returns false while built is
                // false.
                built = true;
                // The replacement network is not discovered until after the native
                // ore pool already exists. Wait deterministically for physics
                // transforms moved by this method to apply, then use the registered
                // volumes to move or explicitly accept every native ore node.
                Physics.SyncTransforms();
                List<GuardedOre> guardedOres = MoveOreNodes(networkRoot.transform, oreCandidates, oreBudget);
                if (guardedOres.Count > 0) networkRoot.AddComponent<CaveOreGuardController>().Initialize(guardedOres);
                AddTreasureChambers(networkRoot.transform, caves);
                ClearOrePlacementQueries();
                networkRoot.AddComponent<CavePresentationSafetyController>().Initialize(material);
                networkRoot.AddComponent<CaveGeometryIntegrityController>().Initialize(material);
                if (CaveAuditMode.Enabled && !CaveAuditMode.WorldExpansionAuditRequested) networkRoot.AddComponent<CaveVisualAuditController>();
                BuildResult = BuildResult.WithGeometry(
                    SurfaceEntrances.Select(delegate(Transform value) { return value.position; }),
                    IntegritySamples.Select(delegate(CaveIntegritySample sample) { return new CavePathSample(sample.Source, sample.Center - Vector3.up * (sample.Height * .5f), sample.Width); }),
                    OwnedResourceIds,
                    OwnedChestIds);
                DetailedMapService.RefreshLandmarks();
            } catch (Exception exception) {
                // Cleanup runs before FailBuild so the failure is recorded against a world already
                // restored to its pre-build meshes.
                ClearOrePlacementQueries();
                RollbackBuild();
                FailBuild(exception.Message);
            }
        }

        private static void RollbackBuild() {
            // Restores only references that were captured, so it does nothing harmful when Build
            // failed before reaching the terrain lookup.
            if (terrainFilter != null && originalTerrainVisual != null) terrainFilter.sharedMesh = originalTerrainVisual;
            if (terrainCollider != null && originalTerrainCollision != null) {
                // The collider mesh is cleared before the original is reassigned, a common way to
                // make MeshCollider rebuild its physics shape.
                terrainCollider.sharedMesh = null;
                terrainCollider.sharedMesh = originalTerrainCollision;
            }
            foreach (KeyValuePair<MeshFilter, Mesh> entry in OriginalBiomeSurfaces) {
                if (entry.Key != null && entry.Value != null) {
                    entry.Key.sharedMesh = entry.Value;
                    MeshCollider collider = entry.Key.GetComponent<MeshCollider>();
                    // Swaps the collider mesh only when the collider is using one of the water
                    // meshes this code created.
                    if (collider != null && OwnedWaterMeshes.Contains(collider.sharedMesh)) collider.sharedMesh = entry.Value;
                }
            }
            OriginalBiomeSurfaces.Clear();
            foreach (Mesh mesh in OwnedWaterMeshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            OwnedWaterMeshes.Clear();

            // An ID is removed only if its registered object descends from networkRoot, so an
            // entry that now belongs to another object is left alone.
            foreach (int id in OwnedResourceIds.Concat(OwnedEncounterIds).Concat(OwnedChestIds)) {
                GameObject value;
                if (ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(id, out value) && value != null && networkRoot != null && value.transform.IsChildOf(networkRoot.transform)) ResourceManager.Instance.list.Remove(id);
            }
            foreach (int id in OwnedChestIds) {
                Chest chest;
                if (ChestManager.Instance?.chests != null && ChestManager.Instance.chests.TryGetValue(id, out chest) && chest != null && networkRoot != null && chest.transform.IsChildOf(networkRoot.transform)) ChestManager.Instance.chests.Remove(id);
            }
            if (networkRoot != null) {
                // Deactivating first removes the network from play immediately, since Destroy
                // takes effect only at the end of the frame.
                networkRoot.SetActive(false);
                UnityEngine.Object.Destroy(networkRoot);
            }
            networkRoot = null;
            built = false;
            SurfaceEntrances.Clear();
            Volumes.Clear();
            VolumeCells.Clear();
            // Syncs physics so later queries in the same frame see the restored colliders.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Walks seeded candidate points on rings and keeps those that pass the height, slope,
        /// spacing, reserved-area, depth and profile checks. Each accepted point gets an arch
        /// object until targetCount is reached or the candidates run out.
        /// </summary>
        private static void AddDistantEntrances(Transform root, List<Transform> entrances, Material material, int targetCount, IEnumerable<Vector3> exclusions = null) {
            List<Vector3> placed = entrances.Select(delegate(Transform value) { return value.position; }).ToList();
            List<Vector3> existing = (exclusions ?? Enumerable.Empty<Vector3>()).ToList();
            // Scales a 1100-unit radius by chunk size over 241, so a 241 chunk gives exactly 1100.
            float mapRadius = 1100f * MapGenerator.mapChunkSize / 241f;
            float seaLevel = World.Instance?.water != null ? World.Instance.water.position.y : 0f;
            int groundLayer = LayerMask.NameToLayer("Ground");
            // Without a Ground layer the mask -5 covers every layer except layer 2, Unity's Ignore
            // Raycast layer.
            int groundMask = groundLayer >= 0 ? (1 << groundLayer) : -5; MeshCollider terrainSampler = UnityEngine.Object.FindObjectOfType<MapDisplay>()?.meshCollider;
            if (terrainSampler == null) { Plugin.Log.LogWarning("Connected cave entrances skipped: the terrain collider was unavailable."); return; }
            for (int i = 0; i < CaveExpansionPlan.CandidateLimit && entrances.Count < targetCount; i++) {
                double angle = CaveExpansionPlan.CandidateAngle(GameManager.GetSeed(), i);
                double radius = CaveExpansionPlan.CandidateRadius(mapRadius, i);
                Vector3 start = new Vector3((float)(Math.Cos(angle) * radius), 1200f, (float)(Math.Sin(angle) * radius));
                if (!TryRaycastTerrain(start, terrainSampler, groundMask, out RaycastHit ground)) continue;
                Vector3 point = ground.point;
                // Entrances must sit more than 18 units above the water plane.
                if (point.y <= seaLevel + 18f) continue;
                // A normal dot of .72 limits slopes to about 44 degrees.
                if (Vector3.Dot(ground.normal, Vector3.up) < .72f) continue;
                // Keeps 230 units from entrances already placed and 85 units from native cave
                // positions.
                if (placed.Any(delegate(Vector3 existingPoint) { return HorizontalDistance(existingPoint, point) < 230f; })) continue;
                if (existing.Any(delegate(Vector3 existingPoint) { return HorizontalDistance(existingPoint, point) < 85f; })) continue;
                if (BiomeExpansion.IsReserved(point, 30f)) continue;

                float horizontal = new Vector2(point.x, point.z).magnitude;
                // After subtracting the access run for this height and a 17-unit margin, at least
                // 105 units must remain to the map centre.
                if (horizontal - CaveExpansionPlan.AccessRun(point.y) - 17f < 105f) continue;
                Vector3 direction = new Vector3(point.x, 0f, point.z).normalized;
                // Also requires at least 38 degrees of bearing around the origin between
                // entrances.
                if (placed.Any(delegate(Vector3 existingPoint) { return Vector3.Angle(direction, new Vector3(existingPoint.x, 0f, existingPoint.z).normalized) < 38f; })) continue;
                Vector3 inward = new Vector3(-point.x, 0f, -point.z).normalized;
                if (inward.sqrMagnitude < .1f) inward = Vector3.forward;
                if (!HasSafeEntranceProfile(point, inward, terrainSampler, groundMask, seaLevel)) continue;

                GameObject entranceObject = new GameObject("Reforged Distant Cave Entrance " + (entrances.Count + 1));
                entranceObject.transform.SetParent(root);
                entranceObject.transform.position = point;
                BuildSurfaceArch(entranceObject.transform, material);
                entrances.Add(entranceObject.transform);
                placed.Add(point);
            }
            // Only warns here; Build treats the shortfall as a failure.
            if (entrances.Count < targetCount) Plugin.Log.LogWarning(string.Format("Only {0}/{1} safely separated cave entrances fit this island seed.", entrances.Count, targetCount));
        }
    }
}
