/*
 * Chooses and places cave ore spots, then audits the finished cave geometry. Candidate surface
 * slots come from raycasts against the cave's own Ground-layer colliders and are thinned by
 * distance. Ore nodes are split per tier into a held-back surface reserve and a weighted queue,
 * and each native resource gets a tier from its name and material text. ValidateBuiltGeometry runs
 * the physical, mesh and ownership checks, builds the navigation graph that route requests later
 * search, and records the audit in BuildResult. TryBuildNavigationRoute only answers once that
 * audit has passed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MuckReforged
{
    internal static partial class CaveNetwork
    {
        /// <summary>
        /// Keeps a candidate only if no slot already kept lies closer than minimumDistance. Ceiling
        /// candidates are considered first, then walls, then every other kind, so in a crowded spot
        /// a ceiling slot beats a nearby floor slot. OrderBy is stable, so within one kind the
        /// input order decides. Squared distances avoid square roots: minimumDistance 2 gives a
        /// threshold of 4, so a slot 1.9 away (3.61 squared) is dropped and one exactly 2 away is
        /// kept.
        /// </summary>
        private static List<CaveOreSurfaceSlot> DeduplicateSurfaceSlots(
            List<CaveOreSurfaceSlot> candidates,
            float minimumDistance)
        {
            float minimumSquared = minimumDistance * minimumDistance;
            var selected = new List<CaveOreSurfaceSlot>(candidates.Count);
            foreach (CaveOreSurfaceSlot candidate in candidates.OrderBy(value =>
                value.Kind == CaveSurfaceKind.Ceiling ? 0 :
                value.Kind == CaveSurfaceKind.Wall ? 1 : 2))
            {
                if (!selected.Any(existing =>
                    (existing.Position - candidate.Position).sqrMagnitude < minimumSquared))
                {
                    selected.Add(candidate);
                }
            }

            return selected;
        }

        private static List<OreNode> SelectTieredOres(
            List<OreNode> ores,
            int count,
            int surfaceTarget)
        {
            // Each tier becomes a queue ordered by Id with its first SurfaceReserve nodes skipped.
            // Those lowest-Id nodes never appear in the returned list.
            var queues = ores.GroupBy(node => node.Tier).ToDictionary(
                group => group.Key,
                group =>
                {
                    List<OreNode> ordered = group.OrderBy(node => node.Id).ToList();
                    int surfaceReserve = SurfaceReserve(
                        group.Key,
                        surfaceTarget,
                        ordered.Count);
                    return new Queue<OreNode>(ordered.Skip(surfaceReserve));
                });
            var selectedPerTier = queues.Keys.ToDictionary(tier => tier, tier => 0);
            var selected = new List<OreNode>(count);
            // This is a weighted round robin. Each pass takes from the non-empty tier whose
            // (already taken + 1) / weight is smallest, and ties go to the lower enum value. With
            // Stone 30 and Coal 27, Stone goes first (1/30 ≈ 0.033 against 1/27 ≈ 0.037). Coal
            // goes next, because Stone's next score is 2/30 ≈ 0.067. Over many picks the tiers
            // come out roughly in proportion to OreWeight.
            while (selected.Count < count)
            {
                OreTier tier = queues
                    .Where(entry => entry.Value.Count > 0)
                    .OrderBy(entry =>
                        (selectedPerTier[entry.Key] + 1f) / OreWeight(entry.Key))
                    .ThenBy(entry => entry.Key)
                    .Select(entry => entry.Key)
                    .FirstOrDefault();
                // When every queue is empty, FirstOrDefault yields the enum's default value. That
                // value has either no queue or an empty one, so the loop ends with fewer than
                // count nodes instead of spinning.
                if (!queues.TryGetValue(tier, out Queue<OreNode> queue) || queue.Count == 0)
                    break;
                selected.Add(queue.Dequeue());
                selectedPerTier[tier]++;
            }

            return selected;
        }

        /// <summary>
        /// Returns how many nodes of a tier are held back from the weighted queue. The count is the
        /// larger of a tier minimum and the tier's fraction of target, clamped so at least one node
        /// stays queued. Example: Iron with target 50 gives round(50 × 0.24) = 12, above the
        /// minimum 10, but with 8 available the clamp lowers it to 7. Stone with target 20 gives 6,
        /// which is raised to the minimum 8. A negative target counts as zero, and a tier with one
        /// node reserves none.
        /// </summary>
        private static int SurfaceReserve(OreTier tier, int target, int available)
        {
            float fraction;
            switch (tier)
            {
                case OreTier.Stone: fraction = 0.30f; break;
                case OreTier.Coal: fraction = 0.27f; break;
                case OreTier.Iron: fraction = 0.24f; break;
                case OreTier.Gold: fraction = 0.11f; break;
                default: fraction = 0.02f; break;
            }

            // Iron, Coal and Stone have larger floors; Gold and every other tier fall to 2.
            int minimum = tier == OreTier.Iron ? 10 : tier == OreTier.Coal ? 8 :
                tier == OreTier.Stone ? 8 : 2;
            int reserveTarget = Mathf.Max(minimum, Mathf.RoundToInt(Mathf.Max(0, target) * fraction));
            return Mathf.Clamp(reserveTarget, 0, Mathf.Max(0, available - 1));
        }

        /// <summary>
        /// These are relative selection weights, used as divisors by SelectTieredOres. Every case
        /// is positive, so the division is never by zero. Tiers outside the listed ones get a tiny
        /// weight and are picked only rarely while heavier tiers still have nodes.
        /// </summary>
        private static float OreWeight(OreTier tier)
        {
            switch (tier)
            {
                case OreTier.Stone: return 30f;
                case OreTier.Coal: return 27f;
                case OreTier.Iron: return 24f;
                case OreTier.Gold: return 11f;
                case OreTier.Mithril: return 5f;
                case OreTier.Adamantite: return 2f;
                case OreTier.Obamium: return 0.8f;
                case OreTier.Ruby: return 0.2f;
                default: return 0.01f;
            }
        }

        /// <summary>
        /// Compares the tier detected from the resource with a kind name. The comparison ignores
        /// case, surrounding spaces and a trailing " Ore", so " iron ore " and "Iron" both match an
        /// Iron resource. A null kind becomes empty and matches nothing, since no tier name is
        /// empty.
        /// </summary>
        internal static bool NativeOreMatches(HitableResource resource, string kind)
        {
            kind = (kind ?? string.Empty).Trim();
            if (kind.EndsWith(" Ore", System.StringComparison.OrdinalIgnoreCase))
                kind = kind.Substring(0, kind.Length - 4);
            return string.Equals(
                GetOreTier(resource).ToString(),
                kind,
                System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds one text from the drop item name, the object name, the root object name, and each
        /// renderer's material and main texture names, inactive children included. It then searches
        /// that text for tier words in a fixed order, and the order settles overlaps. Text
        /// containing both "Coal" and "Iron" is Coal, and a drop item called "Rock" or any "Stone"
        /// text beats Iron and every later tier. Both spellings of Adamantite are accepted. A null
        /// resource, or text with no tier word, gives Unknown.
        /// </summary>
        private static OreTier GetOreTier(HitableResource resource)
        {
            if (resource == null) return OreTier.Unknown;
            var text = new StringBuilder(
                    resource.dropItem?.name ?? string.Empty)
                .Append(' ').Append(resource.name ?? string.Empty)
                .Append(' ').Append(resource.transform.root?.name ?? string.Empty);
            foreach (Renderer renderer in resource.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers without a shared material add nothing, and the main texture is read
                // only when the shader declares _MainTex.
                if (renderer?.sharedMaterial == null) continue;
                text.Append(' ').Append(renderer.sharedMaterial.name ?? string.Empty);
                if (renderer.sharedMaterial.HasProperty("_MainTex") &&
                    renderer.sharedMaterial.mainTexture != null)
                {
                    text.Append(' ').Append(renderer.sharedMaterial.mainTexture.name ?? string.Empty);
                }
            }
            string value = text.ToString();
            if (value.IndexOf("Coal", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return OreTier.Coal;
            if ((resource.dropItem?.name ?? string.Empty).Equals(
                    "Rock", System.StringComparison.OrdinalIgnoreCase) ||
                value.IndexOf("Stone", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return OreTier.Stone;
            }
            if (value.IndexOf("Iron", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return OreTier.Iron;
            if (value.IndexOf("Gold", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return OreTier.Gold;
            if (value.IndexOf("Mithril", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return OreTier.Mithril;
            if (value.IndexOf("Adamantite", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                value.IndexOf("Adamanite", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return OreTier.Adamantite;
            }
            if (value.IndexOf("Obamium", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return OreTier.Obamium;
            if (value.IndexOf("Ruby", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return OreTier.Ruby;
            return OreTier.Unknown;
        }

        /// <summary>
        /// Casts up to 14 units from the candidate origin along its direction, against the Ground
        /// layer or against the default raycast layers if no layer has that name. It takes the
        /// nearest hit that passes every filter. A hit must belong to this cave, face back toward
        /// the ray with a dot of at least 0.42, and have a point 1.1 units off the surface that
        /// IsInside accepts. Farther hits remain as fallbacks, so a ray that passes a rejected
        /// surface can still land on a later one.
        /// </summary>
        private static bool TryFindCaveSurface(
            Transform caveRoot,
            OreSlotCandidate candidate,
            out CaveOreSurfaceSlot grounded)
        {
            grounded = null;
            int groundLayer = LayerMask.NameToLayer("Ground");
            int groundMask = groundLayer >= 0 ? 1 << groundLayer : Physics.DefaultRaycastLayers;
            foreach (RaycastHit hit in Physics
                .RaycastAll(candidate.Origin, candidate.Direction, 14f, groundMask, QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance))
            {
                if (hit.collider == null ||
                    !hit.collider.transform.IsChildOf(caveRoot) ||
                    Vector3.Dot(hit.normal, -candidate.Direction) < 0.42f ||
                    !IsInside(hit.point + hit.normal * 1.1f))
                {
                    continue;
                }
                // A ceiling spot is rejected when more cave geometry lies within 2.8 units along
                // its normal. The check ray starts 0.18 off the surface, so the cast begins clear
                // of the ceiling it came from.
                if (candidate.Kind == CaveSurfaceKind.Ceiling &&
                    Physics.Raycast(
                        hit.point + hit.normal * 0.18f,
                        hit.normal,
                        out RaycastHit clearance,
                        2.8f,
                        groundMask,
                        QueryTriggerInteraction.Ignore) &&
                    clearance.collider != null &&
                    clearance.collider.transform.IsChildOf(caveRoot))
                {
                    continue;
                }
                grounded = new CaveOreSurfaceSlot
                {
                    Position = hit.point,
                    Normal = hit.normal,
                    Kind = candidate.Kind
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the cave floor under a point by casting down 32 units from 3.5 units above it, so
        /// a point slightly below the floor still finds it. The nearest hit wins if it is from this
        /// cave, has a normal at least 0.48 upward, and passes IsInside 1.1 units above. A steeper
        /// or foreign surface is skipped in favour of a lower one.
        /// </summary>
        private static bool TryFindCaveFloor(
            Transform caveRoot,
            Vector3 candidate,
            out CaveOreSurfaceSlot grounded)
        {
            grounded = null;
            int groundLayer = LayerMask.NameToLayer("Ground");
            int groundMask = groundLayer >= 0 ? 1 << groundLayer : Physics.DefaultRaycastLayers;
            Vector3 above = candidate + Vector3.up * 3.5f;
            foreach (RaycastHit hit in Physics
                .RaycastAll(above, Vector3.down, 32f, groundMask, QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance))
            {
                if (hit.collider == null ||
                    !hit.collider.transform.IsChildOf(caveRoot) ||
                    Vector3.Dot(hit.normal, Vector3.up) < 0.48f ||
                    !IsInside(hit.point + Vector3.up * 1.1f))
                {
                    continue;
                }
                grounded = new CaveOreSurfaceSlot
                {
                    Position = hit.point,
                    Normal = hit.normal,
                    Kind = CaveSurfaceKind.Floor
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns how far a spawned object's pivot must sit off a surface, along normal, so that
        /// its combined renderer bounds just touch it. supportingExtent is the half-size of the
        /// axis-aligned bounds along the normal. Subtracting the centre's offset from the pivot
        /// gives how deep the bounds' far side lies behind the pivot. Example: normal up, bounds
        /// centred 0.5 above the pivot with y extent 0.5 gives 0, clamped up to 0.04; bounds
        /// centred on the pivot with y extent 0.6 give 0.6. Results stay between 0.04 and 3.2, and
        /// an object with no renderers gets 0.08.
        /// </summary>
        private static float VisibleSurfaceOffset(GameObject root, Vector3 normal)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return 0.08f;

            Bounds bounds = renderers[0].bounds;
            for (int index = 1; index < renderers.Length; index++)
                bounds.Encapsulate(renderers[index].bounds);

            Vector3 extents = bounds.extents;
            float supportingExtent =
                Mathf.Abs(normal.x) * extents.x +
                Mathf.Abs(normal.y) * extents.y +
                Mathf.Abs(normal.z) * extents.z;
            float boundsCentreDistance = Vector3.Dot(
                bounds.center - root.transform.position,
                normal);
            return Mathf.Clamp(
                supportingExtent - boundsCentreDistance,
                0.04f,
                3.2f);
        }

        /// <summary>
        /// Gives a remainder that is never negative for a positive modulo, unlike C#'s %. For -1
        /// with modulo 5, -1 % 5 is -1, which becomes 4. A zero modulo throws
        /// DivideByZeroException.
        /// </summary>
        private static int PositiveModulo(int value, int modulo)
        {
            int result = value % modulo;
            return result < 0 ? result + modulo : result;
        }

        /// <summary>
        /// Audits the built cave in stages: mesh validation, standing and headroom probes along
        /// each integrity sample, descending probes and an exterior walk from each entrance, the
        /// walkable navigation graph and its connectivity, and the registration of owned resources.
        /// Any failure fails the build, after the audit and diagnostics are written.
        /// </summary>
        private static void ValidateBuiltGeometry(Transform root)
        {
            // Pushes moved transforms into the physics scene so the raycasts below see the cave as
            // just built.
            Physics.SyncTransforms();
            var failures = new List<string>();
            CaveGeometryValidation.CapturePlayerCollisionProfile();
            CaveGeometryValidation.BeginDiagnostics();
            if (!CaveGeometryValidation.ValidateMeshes(root, out int meshChecks, out string meshError))
                failures.Add(meshError);

            int physicsChecks = 0;
            var shell = new CaveGeometryValidation.RenderShell(root);
            foreach (CaveIntegritySample sample in IntegritySamples)
            {
                // Probes the sample's floor level on its centre line and 1.2 units to each side
                // along its local right axis. Each of the three points needs a floor and a clear
                // player capsule above it.
                Vector3 baseCentre = sample.Center - Vector3.up * (sample.Height * 0.5f);
                Vector3 axis = sample.Rotation * Vector3.right;
                foreach (float offset in new[] { -1.2f, 0f, 1.2f })
                {
                    physicsChecks++;
                    Vector3 feet = baseCentre + axis * offset;
                    bool floor = CaveGeometryValidation.TryFloor(root, feet, out Vector3 standing, false);
                    bool capsule = floor && CaveGeometryValidation.ClearCapsule(standing);
                    if (!floor || !capsule)
                    {
                        CaveGeometryValidation.RecordFailure(root, sample.Source, feet, false);
                        // Only the first 16 messages are kept for these repeated probe failures,
                        // though RecordFailure still receives every one. Failures added further
                        // down are not capped.
                        if (failures.Count < 16)
                            failures.Add(sample.Source +
                                " floor/capsule failed at " + feet.ToString("F2"));
                    }
                }
                // Each sample also costs two render-shell probes from 1.7 above the floor base.
                // One looks down for a visible floor within 2.2, and one looks up for a visible
                // roof within 1.7 times the sample height.
                meshChecks += 2;
                if (!shell.Hits(baseCentre + Vector3.up * 1.7f, Vector3.down, 2.2f) &&
                    failures.Count < 16)
                    failures.Add(sample.Source + " visible floor is missing.");
                if (!shell.Hits(baseCentre + Vector3.up * 1.7f, Vector3.up, sample.Height * 1.7f) &&
                    failures.Count < 16)
                    failures.Add(sample.Source + " visible roof is missing.");
            }

            foreach (Transform entrance in SurfaceEntrances)
            {
                // outward is the horizontal direction from the entrance toward the world origin,
                // and lateral runs across it. Each of 31 one-unit steps drops by AccessSlope per
                // step and is probed at three lateral offsets, giving 93 probes per entrance.
                // These probes pass true to TryFloor, where the sample probes pass false.
                Vector3 outward = new Vector3(-entrance.position.x, 0f, -entrance.position.z).normalized;
                Vector3 lateral = Vector3.Cross(Vector3.up, outward);
                for (int step = 0; step <= 30; step++)
                {
                    foreach (float offset in new[] { -1.2f, 0f, 1.2f })
                    {
                        Vector3 probe = entrance.position +
                            outward * step + lateral * offset - Vector3.up * (step * CaveExpansionPlan.AccessSlope);
                        physicsChecks++;
                        if (!CaveGeometryValidation.TryFloor(root, probe, out Vector3 standing, true) ||
                            !CaveGeometryValidation.ClearCapsule(standing))
                        {
                            CaveGeometryValidation.RecordFailure(root, entrance.name + " mouth", probe, true);
                            if (failures.Count < 16)
                                failures.Add(entrance.name + " mouth floor/capsule failed at " +
                                    probe.ToString("F2"));
                        }
                    }
                }

                // The exterior route needs at least two stations, and every consecutive pair must
                // be walkable. The loop stops at the first failing segment, and an entrance with
                // no recorded route fails as well.
                bool exteriorRoute = ExteriorRoutes.TryGetValue(
                    entrance,
                    out List<Vector3> exteriorStations) && exteriorStations.Count > 1;
                for (int stationIndex = 1; exteriorRoute && stationIndex < exteriorStations.Count; stationIndex++)
                {
                    CaveGeometryValidation.SetDiagnosticContext(
                        entrance.name + " exterior exit " + stationIndex);
                    exteriorRoute = CaveGeometryValidation.WalkableSegment(
                        root,
                        exteriorStations[stationIndex - 1],
                        exteriorStations[stationIndex],
                        out int exteriorChecks);
                    physicsChecks += exteriorChecks;
                }
                if (!exteriorRoute)
                    failures.Add(entrance.name + " has no traversable exterior exit.");
            }

            // The graph is rebuilt here because the entrance checks below read NavigationNodes,
            // and the edges and component count this call produces.
            BuildCaveNavigationGraph(root);
            physicsChecks += navigationPhysicsChecks;

            var entranceNodes = new List<int>();
            foreach (Transform entrance in SurfaceEntrances)
            {
                // Each entrance is matched to its nearest node and must lie within 1 unit of it.
                // With no nodes at all the list stays short, so the connectivity check fails.
                if (NavigationNodes.Count == 0) break;
                int nearest = Enumerable.Range(0, NavigationNodes.Count)
                    .OrderBy(index => (NavigationNodes[index] - entrance.position).sqrMagnitude)
                    .First();
                if ((NavigationNodes[nearest] - entrance.position).sqrMagnitude > 1f)
                    failures.Add(entrance.name + " is not attached to the path graph.");
                entranceNodes.Add(nearest);
            }

            // The route counts as one connected path only when there is a single graph component,
            // every entrance has a node, and AllReachable accepts the entrance nodes.
            bool oneConnectedPath = navigationComponentCount == 1 &&
                entranceNodes.Count == SurfaceEntrances.Count &&
                CaveExpansionPlan.AllReachable(NavigationEdges, entranceNodes);

            if (!oneConnectedPath)
                failures.Add("Physical route graph is disconnected: " +
                    navigationComponentCount + " components.");
            // The number of owned chests must equal the number of entrances exactly, and at least
            // one owned resource must exist.
            if (OwnedResourceIds.Count == 0 ||
                OwnedChestIds.Count != SurfaceEntrances.Count)
            {
                failures.Add("Mineable resources or native treasure containers are missing.");
            }

            foreach (int id in OwnedResourceIds)
            {
                // Each owned id must be registered with ResourceManager and resolve to a live
                // object. That object's HitableResource must report the same id, and the object
                // must sit under this cave root.
                if (!ResourceManager.Instance.list.TryGetValue(id, out GameObject registered) ||
                    registered == null ||
                    registered.GetComponentInChildren<HitableResource>(true)?.GetId() != id ||
                    !registered.transform.IsChildOf(root))
                {
                    failures.Add("Cave mining ownership/ID mismatch: " + id);
                }
            }
            // A run with no recorded failures still fails if it made no physics checks or no mesh
            // checks.
            bool passed = failures.Count == 0 &&
                physicsChecks > 0 &&
                meshChecks > 0;
            string summary = passed
                ? "Actual meshes, capsules, sampled physical routes and all exits passed."
                : string.Join("; ", failures.ToArray());
            BuildResult = BuildResult.WithAudit(
                passed,
                summary,
                physicsChecks,
                meshChecks,
                navigationComponentCount,
                oneConnectedPath ? NavigationNodes.Count : 0);
            // The ready flag and diagnostics are set before FailBuild runs, so they are recorded
            // whether or not the build passed.
            integrityAuditReady = true;
            CaveGeometryValidation.WriteDiagnostics(root);
            if (!passed)
                FailBuild(summary);
            Plugin.Log.LogInfo(
                $"Cave validation: status={BuildResult.State}, entrances={BuildResult.EntranceCount}/{BuildResult.RequestedCount}, " +
                $"resources={BuildResult.ResourceCount}, treasure={BuildResult.TreasureCount}, " +
                $"meshChecks={meshChecks}, physicsChecks={physicsChecks}, navigationComponents={navigationComponentCount}; {summary}");
        }

        /// <summary>
        /// Finds a walkable route between two positions over the navigation graph and fills route
        /// with node positions. It works only after a passed audit and when the edge array matches
        /// the node list; otherwise it returns false with route empty. Both ends snap to their
        /// nearest graph nodes, and the breadth-first search gives the route with the fewest edges,
        /// not the shortest distance.
        /// </summary>
        internal static bool TryBuildNavigationRoute(
            Vector3 from,
            Vector3 target,
            List<Vector3> route)
        {
            route.Clear();
            if (BuildResult.State != CaveBuildState.Passed ||
                networkRoot == null ||
                NavigationEdges == null ||
                NavigationNodes.Count == 0 ||
                NavigationEdges.Length != NavigationNodes.Count)
            {
                return false;
            }
            int start = 0;
            int destination = 0;
            float bestStart = float.PositiveInfinity;
            float bestDestination = float.PositiveInfinity;
            for (int index = 0; index < NavigationNodes.Count; index++)
            {
                float squaredDistance = (NavigationNodes[index] - from).sqrMagnitude;
                if (squaredDistance < bestStart)
                {
                    bestStart = squaredDistance;
                    start = index;
                }
                squaredDistance = (NavigationNodes[index] - target).sqrMagnitude;
                if (squaredDistance < bestDestination)
                {
                    bestDestination = squaredDistance;
                    destination = index;
                }
            }
            // The previous-node array, queue and reversal list are static buffers reused across
            // calls instead of being allocated each time. In previous, -2 marks an unvisited node
            // and -1 marks the start.
            if (RoutePrevious == null || RoutePrevious.Length != NavigationNodes.Count)
                RoutePrevious = new int[NavigationNodes.Count];
            int[] previous = RoutePrevious;
            for (int index = 0; index < previous.Length; index++)
                previous[index] = -2;
            Queue<int> queue = RouteQueue;
            queue.Clear();
            previous[start] = -1;
            queue.Enqueue(start);
            // The search stops as soon as the destination is reached. If start and destination are
            // the same node, the search never runs and the route is that single node.
            while (queue.Count > 0 && previous[destination] == -2)
            {
                int current = queue.Dequeue();
                foreach (int neighbour in NavigationEdges[current])
                {
                    if (previous[neighbour] != -2) continue;
                    previous[neighbour] = current;
                    queue.Enqueue(neighbour);
                }
            }
            if (previous[destination] == -2) return false;
            List<int> reversed = RouteReverse;
            reversed.Clear();
            // Walks back through previous until the start's -1 marker, then reverses the list into
            // start-to-destination order.
            for (int node = destination; node >= 0; node = previous[node])
                reversed.Add(node);
            reversed.Reverse();
            // The caller's position must have a cave floor under it with a walkable segment to the
            // start node, or no route is returned. That floor point is not itself added to the
            // route.
            if (!TryFindCaveFloor(networkRoot.transform, from, out CaveOreSurfaceSlot stationCandidate) ||
                !CaveGeometryValidation.WalkableSegment(
                    networkRoot.transform,
                    stationCandidate.Position,
                    NavigationNodes[start],
                    out _))
            {
                return false;
            }
            foreach (int node in reversed)
                route.Add(NavigationNodes[node]);
            // A final arrival point on the floor under the target is added only when the target is
            // inside the cave and walkably reachable from the destination node. Otherwise the
            // route ends at that node and still counts as found.
            if (IsInside(target) &&
                TryFindCaveFloor(networkRoot.transform, target, out CaveOreSurfaceSlot arrival) &&
                CaveGeometryValidation.WalkableSegment(
                    networkRoot.transform,
                    NavigationNodes[destination],
                    arrival.Position,
                    out _))
            {
                route.Add(arrival.Position);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds NavigationEdges as undirected adjacency lists over NavigationNodes, keeping
        /// only links that pass WalkableSegment, then counts the graph's connected components.
        /// Manual links are tried first, then every pair of nodes within 18.5 units. Each pair is
        /// walk-tested at most once.
        /// </summary>
        private static void BuildCaveNavigationGraph(Transform caveRoot)
        {
            NavigationEdges = Enumerable.Range(0, NavigationNodes.Count)
                .Select(_ => new List<int>())
                .ToArray();
            navigationPhysicsChecks = 0;
            var tested = new HashSet<long>();
            void Link(int left, int right)
            {
                if (left == right ||
                    left < 0 || right < 0 ||
                    left >= NavigationNodes.Count ||
                    right >= NavigationNodes.Count)
                {
                    return;
                }
                int small = Mathf.Min(left, right);
                int large = Mathf.Max(left, right);
                // Packs the ordered pair into one key with the smaller index in the high 32 bits,
                // so 3-7 and 7-3 both give (3 << 32) | 7. A pair rejected once is not tested
                // again.
                long key = ((long)small << 32) | (uint)large;
                if (!tested.Add(key))
                    return;
                CaveGeometryValidation.SetDiagnosticContext(
                    "navigation edge " + left + " -> " + right);
                bool walkable = CaveGeometryValidation.WalkableSegment(
                    caveRoot,
                    NavigationNodes[left],
                    NavigationNodes[right],
                    out int segmentChecks);
                navigationPhysicsChecks += segmentChecks;
                if (!walkable)
                    return;
                NavigationEdges[left].Add(right);
                NavigationEdges[right].Add(left);
            }

            foreach (Vector2Int manual in NavigationLinks)
                Link(manual.x, manual.y);
            for (int left = 0; left < NavigationNodes.Count; left++)
            {
                for (int right = left + 1; right < NavigationNodes.Count; right++)
                {
                    if ((NavigationNodes[left] - NavigationNodes[right]).sqrMagnitude <= 18.5f * 18.5f)
                        Link(left, right);
                }
            }

            // Runs a breadth-first flood from each unseen node, and each flood is one component.
            // No nodes gives zero components, which the audit treats as disconnected.
            bool[] seen = new bool[NavigationNodes.Count];
            var queue = new Queue<int>();
            navigationComponentCount = 0;
            for (int start = 0; start < NavigationNodes.Count; start++)
            {
                if (seen[start]) continue;
                navigationComponentCount++;
                seen[start] = true;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    foreach (int next in NavigationEdges[queue.Dequeue()])
                    {
                        if (seen[next]) continue;
                        seen[next] = true;
                        queue.Enqueue(next);
                    }
                }
            }
        }
    }
}
