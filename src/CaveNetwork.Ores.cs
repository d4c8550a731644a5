/*
 * Moves mineable ore nodes onto cave surfaces and builds the cave's torches and cube blocks.
 * MoveOreNodes takes the ResourceManager's registered ores and keeps one template per tier. It
 * probes the candidate slots against the cave, filters and thins them, then hands the templates to
 * EnsureCaveOreTierSupply. That method replaces the list's contents with freshly registered
 * clones, one per chosen slot. Each clone is taken out of the surface chunk lists, rotated and
 * embedded along its slot normal, and recorded in PlacedOres and the CaveOreStabilityController.
 * The shared static state read or written here includes NavigationNodes, NavigationLinks,
 * NativeCavePositions, networkRoot, PlacedOres and OwnedResourceIds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    internal static partial class CaveNetwork
    {
        /// <summary>
        /// Farthest-point sampling. Candidates are ordered by their seeded spatial hash, and the
        /// lowest-hash one is picked first. Each later pick is the unused candidate whose squared
        /// distance to its nearest already-picked slot is largest. Example: slots at x=0, 1 and 10
        /// with x=0 picked first leave nearest distances of 1 and 100, so x=10 comes next and x=1
        /// comes last.
        /// </summary>
        private static List<CaveOreSurfaceSlot> SpreadSurfaceSlots(
            List<CaveOreSurfaceSlot> candidates,
            int maximum,
            int seed)
        {
            // With zero or one candidate the input list object itself is returned, not a copy,
            // even when maximum is zero.
            if (candidates.Count <= 1) return candidates;
            int target = Mathf.Min(maximum, candidates.Count);
            List<CaveOreSurfaceSlot> ordered = candidates
                .OrderBy(delegate(CaveOreSurfaceSlot candidate)
                {
                    return SpatialSlotHash(candidate, seed);
                })
                .ToList();
            List<CaveOreSurfaceSlot> selected =
                new List<CaveOreSurfaceSlot>(target);
            // Every candidate starts infinitely far from the (empty) selection, and each pick
            // lowers these values.
            float[] nearestSquared = Enumerable.Repeat(
                float.PositiveInfinity,
                ordered.Count).ToArray();
            bool[] used = new bool[ordered.Count];
            // Pick zero skips the search and takes index 0, which is the lowest-hash candidate
            // after sorting.
            int choice = 0;
            for (int pick = 0; pick < target; pick++)
            {
                if (pick > 0)
                {
                    float widest = float.NegativeInfinity;
                    int choiceHash = int.MaxValue;
                    choice = -1;
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        if (used[i]) continue;
                        int hash = SpatialSlotHash(ordered[i], seed);
                        // Distances within 0.001 of each other count as a tie, and a tie goes to
                        // the lower hash, so the result depends only on positions and seed and not
                        // on input order.
                        if (
                            nearestSquared[i] > widest + 0.001f
                            || (
                                Mathf.Abs(nearestSquared[i] - widest) <= 0.001f
                                && hash < choiceHash
                            )
                        )
                        {
                            widest = nearestSquared[i];
                            choiceHash = hash;
                            choice = i;
                        }
                    }
                }
                // Stops early if the search found no unused candidate.
                if (choice < 0) break;
                used[choice] = true;
                CaveOreSurfaceSlot slot = ordered[choice];
                selected.Add(slot);
                // Each unused slot's nearest distance is lowered to its distance from the new
                // pick, so the next search measures against the whole selection.
                for (int i = 0; i < ordered.Count; i++)
                {
                    if (used[i]) continue;
                    float distance = (
                        ordered[i].Position - slot.Position
                    ).sqrMagnitude;
                    if (distance < nearestSquared[i])
                        nearestSquared[i] = distance;
                }
            }
            return selected;
        }

        /// <summary>
        /// Positions are snapped to quarter units before mixing, so points within the same 0.25
        /// grid cell hash alike. For example, x=1.1 becomes RoundToInt(4.4)=4. The seed is XORed in
        /// so different worlds order slots differently.
        /// </summary>
        private static int SpatialSlotHash(
            CaveOreSurfaceSlot slot,
            int seed)
        {
            int x = Mathf.RoundToInt(slot.Position.x * 4f);
            int y = Mathf.RoundToInt(slot.Position.y * 4f);
            int z = Mathf.RoundToInt(slot.Position.z * 4f);
            // The multiplications are expected to overflow and wrap rather than throw.
            unchecked
            {
                int hash = seed ^ (
                    x * 73856093 ^ y * 19349663 ^ z * 83492791
                );
                hash = (hash ^ (hash >> 13)) * 1274126177;
                // Clearing the sign bit keeps the hash in 0..int.MaxValue, which lets int.MaxValue
                // serve as the "no choice yet" value in SpreadSurfaceSlots.
                return hash & 0x7fffffff;
            }
        }

        private static float CaveSurfaceWeight(CaveSurfaceKind kind)
        {
            if (kind == CaveSurfaceKind.Floor) return 5f;
            if (kind == CaveSurfaceKind.Wall) return 3f;
            if (kind == CaveSurfaceKind.Ceiling) return 2f;
            // Any kind other than floor, wall or ceiling gets a near-zero weight instead of zero.
            return 0.01f;
        }

        /// <summary>
        /// The vertical axis is ignored, so points stacked above each other are at distance zero.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Axis-aligned convenience form. The created object is discarded, so callers keep no
        /// reference to it.
        /// </summary>
        private static void CreateBlock(Transform parent, string name, Vector3 position, Vector3 scale, Material material,
            bool collider = true)
        {
            CreateOrientedBlock(
                parent,
                name,
                position,
                scale,
                Quaternion.identity,
                material,
                collider);
        }

        /// <summary>
        /// Builds a cube on the Ground layer under the given parent, using world position and
        /// rotation and a local scale. With visible false only the renderer is turned off, so the
        /// invisible cube still collides unless collider is also false.
        /// </summary>
        private static GameObject CreateOrientedBlock(
            Transform parent,
            string name,
            Vector3 position,
            Vector3 scale,
            Quaternion rotation,
            Material material,
            bool collider = true,
            bool visible = true)
        {
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            block.transform.SetParent(parent);
            block.transform.position = position;
            block.transform.rotation = rotation;
            block.transform.localScale = scale;
            // NameToLayer returns -1 when the layer does not exist, and then the cube keeps the
            // default layer.
            int groundLayer = LayerMask.NameToLayer("Ground");
            if (groundLayer >= 0) block.layer = groundLayer;
            Renderer renderer = block.GetComponent<Renderer>();
            // A null material leaves the primitive's default material in place. ApplyCaveTiling
            // then applies only if that material has _MainTex.
            if (material != null) renderer.sharedMaterial = material;
            ApplyCaveTiling(renderer, scale);
            renderer.enabled = visible;
            if (!collider) block.GetComponent<Collider>().enabled = false;
            return block;
        }

        /// <summary>
        /// Tiling is the largest scale axis divided by 12, clamped to 1..48. For example, scale
        /// (30, 4, 6) gives 2.5 repeats on both texture axes.
        /// </summary>
        private static void ApplyCaveTiling(Renderer renderer, Vector3 scale)
        {
            if (
                renderer == null
                || renderer.sharedMaterial == null
                || !renderer.sharedMaterial.HasProperty("_MainTex")
            )
            {
                return;
            }
            float tile = Mathf.Clamp(
                Mathf.Max(
                    scale.x,
                    Mathf.Max(scale.y, scale.z)
                ) / 12f,
                1f,
                48f
            );
            // A property block overrides tiling per renderer without changing the shared material
            // used by every other block.
            MaterialPropertyBlock properties =
                new MaterialPropertyBlock();
            // Reading the existing block first keeps any other per-renderer overrides already set.
            renderer.GetPropertyBlock(properties);
            properties.SetVector(
                "_MainTex_ST",
                new Vector4(tile, tile, 0f, 0f)
            );
            renderer.SetPropertyBlock(properties);
        }

        private static void CreateCaveLight(Transform parent, string name, Vector3 position, Color color, float range, float intensity)
        {
            int groundLayer = LayerMask.NameToLayer("Ground");
            // If there is no Ground layer, the mask -5 clears only bit 2, so every layer except
            // Unity's Ignore Raycast layer is hit.
            int groundMask = groundLayer >= 0 ? 1 << groundLayer : -5;
            // Casts down 24 units from just above the requested point. Only hits on colliders
            // under the same parent that face mostly upward (normal·up above 0.35) count, and the
            // closest one is taken.
            RaycastHit floor = Physics.RaycastAll(
                    position + (Vector3.up * 0.45f),
                    Vector3.down,
                    24f,
                    groundMask,
                    QueryTriggerInteraction.Ignore)
                .Where(delegate(RaycastHit hit)
                {
                    return hit.collider != null
                        && hit.collider.transform.IsChildOf(parent)
                        && Vector3.Dot(hit.normal, Vector3.up) > 0.35f;
                })
                .OrderBy(delegate(RaycastHit hit)
                {
                    return hit.distance;
                })
                .FirstOrDefault();
            // FirstOrDefault on a struct returns a default hit with a null collider, which is why
            // the collider is tested. Without a floor hit the torch stays at the requested
            // position.
            if (floor.collider != null)
                position = floor.point + Vector3.up * 1.37f;

            GameObject torch = new GameObject(name + " Torch");
            torch.transform.SetParent(parent);
            torch.transform.position = position;

            GameObject handle = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            handle.name = "Wooden Handle";
            handle.transform.SetParent(torch.transform, false);
            // The handle hangs below the torch origin, and the flame sits at the origin where the
            // light is.
            handle.transform.localPosition = Vector3.down * 0.65f;
            handle.transform.localScale = new Vector3(0.09f, 0.7f, 0.09f);
            Collider handleCollider = handle.GetComponent<Collider>();
            if (handleCollider != null) handleCollider.enabled = false;
            // Each torch gets its own handle and flame materials rather than sharing one.
            handle.GetComponent<Renderer>().material = new Material(Shader.Find("Standard")) { color = new Color(0.22f, 0.10f, 0.035f) };

            GameObject flame = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            flame.name = "Flame";
            flame.transform.SetParent(torch.transform, false);
            flame.transform.localScale = new Vector3(0.28f, 0.48f, 0.28f);
            Collider flameCollider = flame.GetComponent<Collider>();
            if (flameCollider != null) flameCollider.enabled = false;
            Material glow = new Material(Shader.Find("Standard"));
            glow.color = color;
            if (glow.HasProperty("_EmissionColor"))
            {
                glow.EnableKeyword("_EMISSION");
                // Emission is 2.4 times the flame colour, and it is only set when the shader
                // exposes an emission colour.
                glow.SetColor("_EmissionColor", color * 2.4f);
            }
            flame.GetComponent<Renderer>().material = glow;

            Light source = torch.AddComponent<Light>();
            source.type = LightType.Point;
            source.color = color;
            // Range is clamped to 14..46 and intensity is raised to at least 1.25. For example,
            // intensity 0.5 gives 0.85, which becomes 1.25.
            source.range = Mathf.Clamp(range, 14f, 46f);
            source.intensity = Mathf.Max(1.25f, intensity * 1.7f);
            source.shadows = LightShadows.None;
            source.renderMode = LightRenderMode.Auto;
            torch.AddComponent<CaveTorchFloorAnchor>()
                .Initialize(parent);
        }

        /// <summary>
        /// Returns the guard list. It is empty when there are no slots or the resource list is
        /// missing, and the method throws if no usable ore template is registered.
        /// </summary>
        private static List<GuardedOre> MoveOreNodes(
            Transform caveRoot,
            List<OreSlotCandidate> slots,
            int desiredSlots)
        {
            List<GuardedOre> guarded = new List<GuardedOre>();
            List<AnchoredOre> anchoredOres = new List<AnchoredOre>();
            if (slots.Count == 0
                || ResourceManager.Instance?.list == null)
                return guarded;

            Dictionary<int, OreNode> ores =
                new Dictionary<int, OreNode>();
            // Walking the registry in key order makes template choice the same on every run for
            // the same registry.
            foreach (KeyValuePair<int, GameObject> item in
                     ResourceManager.Instance.list.OrderBy(
                        delegate(
                            KeyValuePair<int, GameObject> pair
                        ) { return pair.Key; }))
            {
                GameObject root = item.Value;
                if (root == null) continue;
                HitableResource source;
                GameObject cloneRoot;
                // Skips objects outside a loaded scene, objects owned by BiomeExpansion, player
                // builds, and roots with no mineable component whose ID matches the key.
                if (
                    root.scene.IsValid()
                    && !BiomeExpansion.OwnsObject(item.Key)
                    && !ResourceManager.Instance.builds.ContainsKey(
                        item.Key
                    )
                    && TryResolveMineableTemplate(
                        root,
                        item.Key,
                        out source,
                        out cloneRoot
                    )
                )
                {
                    OreTier tier = GetOreTier(source);
                    if (tier == OreTier.Unknown) continue;
                    int id = item.Key;
                    // Also skips ores already inside a Cave and ores within 85 units horizontally
                    // of any native cave position. An ore 60 units sideways from one is excluded
                    // whatever its height.
                    if (
                        id >= 0 && !ores.ContainsKey(id)
                        && source.GetComponentInParent<Cave>() == null
                        && !NativeCavePositions.Any(
                            delegate(Vector3 point)
                            {
                                return HorizontalDistance(
                                    point,
                                    root.transform.position
                                ) < 85f;
                            }
                        )
                    )
                    {
                        ores.Add(
                            id,
                            new OreNode
                            {
                                Id = id,
                                Object = cloneRoot,
                                Kind = source.dropItem?.name
                                    ?? string.Empty,
                                Tier = tier
                            }
                        );
                    }
                }
            }
            // Order the templates by ID.
            List<OreNode> allOres = ores.Values
                .OrderBy(
                    delegate(OreNode node) { return node.Id; }
                ).ToList();
            // The result can only be empty if no registered ore passed every test above.
            if (allOres.Count == 0)
                throw new InvalidOperationException(
                    "No registered native ore root owns a usable "
                    + "mining component and collider."
                );

            // Applies pending transform changes to the physics scene before the surfaces are
            // probed.
            Physics.SyncTransforms();
            List<CaveOreSurfaceSlot> slotTargets = slots
                .Select(
                    delegate(OreSlotCandidate slot)
                    {
                        CaveOreSurfaceSlot target;
                        if (
                            !TryFindCaveSurface(
                                caveRoot,
                                slot,
                                out target
                            )
                        ) return null;
                        return target;
                    }
                )
                .Where(
                    delegate(CaveOreSurfaceSlot slot)
                    {
                        // Drops slots whose probe failed, ceiling slots, and slots whose approach
                        // point crowds a navigation node or link.
                        return slot != null
                            && slot.Kind
                                != CaveSurfaceKind.Ceiling
                            && KeepsMiningLaneClear(slot);
                    }
                ).ToList();
            // Slots are thinned to a 5.2 spacing first, and then at most desiredSlots of them are
            // chosen.
            List<CaveOreSurfaceSlot> spacedSlots =
                DeduplicateSurfaceSlots(slotTargets, 5.2f);
            List<CaveOreSurfaceSlot> targetSlots =
                SelectSurfaceSlots(
                    spacedSlots,
                    Mathf.Min(
                        desiredSlots,
                        spacedSlots.Count
                    )
                );
            // This clears allOres and refills it with one new registered clone per target slot, so
            // the native templates themselves are never moved.
            int connectedOresCreated =
                EnsureCaveOreTierSupply(allOres, targetSlots.Count);
            // caveOres therefore holds exactly targetSlots.Count clones, and index ordinal pairs
            // each clone with slot ordinal.
            List<OreNode> caveOres = allOres.OrderBy(
                    delegate(OreNode node) { return node.Id; }
                ).Take(targetSlots.Count)
                .ToList();
            int culledRendererChunkRefs =
                DetachCaveOresFromSurfaceCulling(caveOres);

            int seed = GameManager.GetSeed();
            int moved = 0;
            for (int ordinal = 0; ordinal < caveOres.Count; ordinal++)
            {
                OreNode node = caveOres[ordinal];
                GameObject sourceOre = node.Object;
                if (sourceOre == null) continue;
                CaveOreSurfaceSlot target = targetSlots[ordinal];
                // The spin about the normal is (id*47+seed) mod 360 degrees. For example, ID 3
                // with seed 10 gives 151.
                float roll = PositiveModulo(
                    node.Id * 47 + seed,
                    360
                );
                // The ore's up axis is first turned onto the surface normal, and the ore is then
                // spun around that normal.
                sourceOre.transform.rotation =
                    Quaternion.AngleAxis(roll, target.Normal)
                    * Quaternion.FromToRotation(
                        Vector3.up,
                        target.Normal
                    );
                float visibleOffset = VisibleSurfaceOffset(
                    sourceOre,
                    target.Normal
                );
                // Floors use the full visible offset. Walls use 68% capped at 1.65, and ceilings
                // use 42% capped at 1.05. An offset of 2 on a wall gives min(1.65, 1.36) = 1.36,
                // so the ore sinks partly into the wall.
                float embedding =
                    target.Kind == CaveSurfaceKind.Ceiling
                    ? Mathf.Min(1.05f, visibleOffset * 0.42f)
                    : target.Kind == CaveSurfaceKind.Wall
                    ? Mathf.Min(1.65f, visibleOffset * 0.68f)
                    : visibleOffset;
                // The extra 0.06 along the normal keeps the ore just clear of the surface.
                sourceOre.transform.position = target.Position
                    + target.Normal * (embedding + 0.06f);
                // Clones are created inactive and only switch on once they are in place.
                sourceOre.SetActive(true);
                // The final pose is stored so the stability controller has the placed position and
                // rotation.
                anchoredOres.Add(
                    new AnchoredOre
                    {
                        Id = node.Id,
                        Object = sourceOre,
                        Position = sourceOre.transform.position,
                        Rotation = sourceOre.transform.rotation,
                        SurfaceNormal = target.Normal,
                        SurfaceKind = target.Kind
                    }
                );
                PlacedOres.Add(
                    new PlacedOreAudit
                    {
                        Tier = node.Tier,
                        Surface = target.Kind,
                        Position = sourceOre.transform.position
                    }
                );
                moved++;
                // Only ores whose Noise01 value for salt 941 falls below 0.10 get a guard. The
                // guard is placed at the surface point, not at the offset ore position.
                if (Noise01(node.Id, 941, seed) < 0.10f)
                    guarded.Add(
                        new GuardedOre
                        {
                            Id = node.Id,
                            Object = sourceOre,
                            Position = target.Position
                        }
                    );
            }
            // Counts per tier and per surface kind, used only for the log line.
            string tiers = string.Join(
                ", ",
                caveOres.GroupBy(
                        delegate(OreNode node) { return node.Tier; }
                    )
                    .OrderBy(
                        delegate(IGrouping<OreTier, OreNode> group)
                        {
                            return group.Key;
                        }
                    )
                    .Select(
                        delegate(IGrouping<OreTier, OreNode> group)
                        {
                            return string.Format(
                                "{0}={1}",
                                group.Key,
                                group.Count()
                            );
                        }
                    )
            );
            string surfaces = string.Join(
                ", ",
                targetSlots.GroupBy(
                        delegate(CaveOreSurfaceSlot slot)
                        {
                            return slot.Kind;
                        }
                    )
                    .OrderBy(
                        delegate(IGrouping<CaveSurfaceKind,
                            CaveOreSurfaceSlot> group)
                        {
                            return group.Key;
                        }
                    )
                    .Select(
                        delegate(IGrouping<CaveSurfaceKind,
                            CaveOreSurfaceSlot> group)
                        {
                            return string.Format(
                                "{0}={1}",
                                group.Key,
                                group.Count()
                            );
                        }
                    )
            );
            // The controller is added to the cave root only when at least one ore was placed.
            if (anchoredOres.Count > 0)
                caveRoot.gameObject
                    .AddComponent<CaveOreStabilityController>()
                    .Initialize(anchoredOres);
            Plugin.Log.LogInfo(
                $"Placed {moved}/{caveOres.Count} minerals on "
                + $"{targetSlots.Count}/{spacedSlots.Count}/"
                + $"{slotTargets.Count}/{slots.Count} selected/separated/"
                + $"validated/probed cave surfaces "
                + $"({surfaces}); "
                + $"({tiers}); detached {culledRendererChunkRefs} "
                + "cave minerals from surface chunk culling, "
                + $"created {connectedOresCreated} deterministic "
                + "cave-owned nodes; surface minerals remain "
                + $"registered and destroyed none; armed {guarded.Count} "
                + "lazy guards."
            );
            return guarded;
        }

        /// <summary>
        /// Replaces the caller's list in place with caveTarget new clones and returns their count.
        /// It throws on a null list, a non-positive target, or a missing ResourceManager.
        /// </summary>
        private static int EnsureCaveOreTierSupply(
            List<OreNode> ores,
            int caveTarget)
        {
            if (
                ores == null
                || caveTarget <= 0
                || ResourceManager.Instance == null
            )
                throw new InvalidOperationException(
                    "No mineable cave resource slots are available."
                );
            // Keeps the first node of each tier as that tier's template, sorted by tier, so the
            // first template is also the fallback choice.
            List<OreNode> templates = ores
                .GroupBy(delegate(OreNode node) { return node.Tier; })
                .Select(
                    delegate(IGrouping<OreTier, OreNode> group)
                    {
                        return group.First();
                    }
                )
                .OrderBy(delegate(OreNode node) { return node.Tier; })
                .ToList();
            if (templates.Count == 0)
                throw new InvalidOperationException(
                    "No registered ore templates are available."
                );
            ores.Clear();
            // The weight sum is rounded and kept at least 1, so the modulo below never divides by
            // zero.
            int totalWeight = Mathf.Max(
                1,
                Mathf.RoundToInt(
                    templates.Sum(
                        delegate(OreNode node)
                        {
                            return OreWeight(node.Tier);
                        }
                    )
                )
            );
            for (int created = 0; created < caveTarget; created++)
            {
                // Weighted pick: ticket = (seed + created*37) mod total, and weights are
                // subtracted until the ticket goes negative. With weights 5, 3, 2, seed 4 and
                // created 1, the ticket is 41 mod 10 = 1, so the first tier is chosen.
                float ticket = PositiveModulo(
                    GameManager.GetSeed() + created * 37,
                    totalWeight
                );
                OreNode source = templates[0];
                foreach (OreNode template in templates)
                {
                    ticket -= OreWeight(template.Tier);
                    if (ticket < 0f) { source = template; break; }
                }
                GameObject clone = UnityEngine.Object.Instantiate(
                    source.Object,
                    networkRoot.transform
                );
                clone.name = source.Object.name
                    + " Connected Cave Ore";
                // The clone is kept inactive until MoveOreNodes places and activates it.
                clone.SetActive(false);
                // The template's world scale becomes the clone's local scale under networkRoot.
                clone.transform.localScale =
                    source.Object.transform.lossyScale;
                HitableResource hitable =
                    RequireMineableClone(clone);
                Renderer[] renderers =
                    clone.GetComponentsInChildren<Renderer>(true);
                // Renderer bounds are merged, and the clone is shrunk if its horizontal footprint
                // is wider than 2.8. For example, a width of 4 scales it by 0.7.
                if (renderers.Length > 0)
                {
                    Bounds bounds = renderers[0].bounds;
                    foreach (Renderer renderer in
                             renderers.Skip(1))
                        bounds.Encapsulate(renderer.bounds);
                    float width = Mathf.Max(
                        bounds.size.x,
                        bounds.size.z
                    );
                    if (width > 2.8f)
                        clone.transform.localScale *=
                            2.8f / width;
                }
                // IDs come from CaveExpansionPlan.StableId(1, created). A collision with any
                // registered object or build aborts the whole placement instead of overwriting it.
                int id = CaveExpansionPlan.StableId(1, created);
                if (
                    ResourceManager.Instance.list.ContainsKey(id)
                    || ResourceManager.Instance.builds.ContainsKey(id)
                )
                    throw new InvalidOperationException(
                        "Cave resource ID collides with an existing "
                        + "object."
                    );
                // The resource's own ID and default scale are set to match its registry key and
                // its shrunken size.
                hitable.SetId(id);
                hitable.SetDefaultScale(clone.transform.localScale);
                ResourceManager.Instance.AddObject(id, clone);
                // The ID is recorded as owned by the cave network.
                OwnedResourceIds.Add(id);
                ores.Add(
                    new OreNode
                    {
                        Id = id,
                        Object = clone,
                        Kind = hitable.dropItem?.name ?? source.Kind,
                        Tier = source.Tier
                    }
                );
            }
            return ores.Count;
        }

        /// <summary>
        /// An object counts as mineable only if it is not a chest, has a drop item and positive max
        /// HP, carries at least one enabled non-trigger collider on the same object, and has at
        /// least one renderer somewhere below it.
        /// </summary>
        private static bool MineableComponent(
            HitableResource resource)
        {
            return resource != null
                && !(resource is HitableChest)
                && resource.dropItem != null
                && resource.maxHp > 0
                && resource.GetComponents<Collider>()
                    .Any(
                        delegate(Collider collider)
                        {
                            return collider != null
                                && collider.enabled
                                && !collider.isTrigger;
                        }
                    )
                && resource.GetComponentsInChildren<Renderer>(true)
                    .Any(
                        delegate(Renderer renderer)
                        {
                            return renderer != null;
                        }
                    );
        }

        /// <summary>
        /// The approach point is 1.5 units out from the surface along its normal. A slot is
        /// rejected if that point is within 4 units vertically and 4 units horizontally of any
        /// navigation node, or of the nearest point on any navigation link.
        /// </summary>
        private static bool KeepsMiningLaneClear(
            CaveOreSurfaceSlot slot)
        {
            Vector3 approachPoint = slot.Position + slot.Normal * 1.5f;
            foreach (Vector3 node in NavigationNodes)
            {
                if (
                    Math.Abs(approachPoint.y - node.y) < 4f
                    && HorizontalDistance(approachPoint, node) < 4f
                )
                    return false;
            }
            foreach (Vector2Int link in NavigationLinks)
            {
                Vector3 from = NavigationNodes[link.x];
                Vector3 edge = NavigationNodes[link.y] - from;
                // Projects onto the link segment, clamped to its ends. A link of near-zero length
                // falls back to its start node.
                float amount = edge.sqrMagnitude > 0.001f
                    ? Mathf.Clamp01(
                        Vector3.Dot(
                            approachPoint - from,
                            edge
                        ) / edge.sqrMagnitude
                    )
                    : 0f;
                Vector3 nearest = from + edge * amount;
                if (
                    Math.Abs(approachPoint.y - nearest.y) < 4f
                    && HorizontalDistance(approachPoint, nearest) < 4f
                )
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Searches the registered root and its inactive children for the first mineable
        /// HitableResource whose ID equals the registry key. That component's own object, which may
        /// be a child, becomes the clone root.
        /// </summary>
        private static bool TryResolveMineableTemplate(
            GameObject registeredRoot,
            int id,
            out HitableResource resource,
            out GameObject cloneRoot)
        {
            resource = null;
            cloneRoot = null;
            if (registeredRoot == null || id < 0) return false;
            foreach (HitableResource candidate in
                     registeredRoot.GetComponentsInChildren<
                        HitableResource
                     >(true))
            {
                if (
                    candidate.GetId() != id
                    || !MineableComponent(candidate)
                ) continue;
                resource = candidate;
                cloneRoot = candidate.gameObject;
                return true;
            }
            return false;
        }

        private static HitableResource RequireMineableClone(
            GameObject clone)
        {
            // Checks only the clone's top-level component, so a clone whose resource sits on a
            // child fails here and throws with the clone's name.
            HitableResource resource = clone?.GetComponent<
                HitableResource
            >();
            if (!MineableComponent(resource))
                throw new InvalidOperationException(
                    "Cave ore clone lacks a native root mining component, "
                    + "hit collider, drop item or mesh: "
                    + clone?.name
                );
            return resource;
        }

        /// <summary>
        /// Removes the given ore objects from every DrawChunks chunk list and every
        /// ResourceGenerator resource list, so surface chunk toggling no longer switches them, and
        /// returns how many entries were removed.
        /// </summary>
        private static int DetachCaveOresFromSurfaceCulling(
            IEnumerable<OreNode> caveOres)
        {
            HashSet<GameObject> moved = new HashSet<GameObject>(
                caveOres.Where(
                    delegate(OreNode node)
                    {
                        return node?.Object != null;
                    }
                ).Select(delegate(OreNode node) { return node.Object; })
            );
            if (moved.Count == 0) return 0;
            int removed = 0;
            // A list shared by several owners is processed once, so its removals are counted only
            // once.
            HashSet<List<GameObject>> chunkLists =
                new HashSet<List<GameObject>>();
            // FindObjectsOfTypeAll also returns inactive components, so disabled chunk drawers are
            // cleaned too.
            foreach (DrawChunks drawer in
                     Resources.FindObjectsOfTypeAll<DrawChunks>())
            {
                if (drawer?.chunks == null) continue;
                foreach (List<GameObject> renderers in drawer.chunks)
                {
                    if (renderers == null || !chunkLists.Add(renderers))
                        continue;
                    removed += renderers.RemoveAll(
                        delegate(GameObject item)
                        {
                            return item != null && moved.Contains(item);
                        }
                    );
                }
            }
            foreach (ResourceGenerator generator in
                     Resources.FindObjectsOfTypeAll<ResourceGenerator>())
            {
                if (generator?.resources == null) continue;
                foreach (List<GameObject> resources in
                         generator.resources)
                {
                    if (resources == null
                        || !chunkLists.Add(resources))
                        continue;
                    removed += resources.RemoveAll(
                        delegate(GameObject item)
                        {
                            return item != null && moved.Contains(item);
                        }
                    );
                }
            }
            return removed;
        }
    }
}
