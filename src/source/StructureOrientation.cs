/*
 * Harmony patches run after the game places structures, camp props, camp buildings and shrines,
 * and after structures spawn their chests and powerup containers. For placed objects, each prefix
 * captures the rotation before the original method runs, and each postfix finds a ground hit,
 * possibly swaps it for CaveNetwork's relocated hit, and hands the rotation, normal and point to
 * StructureOrientationFixes.RestoreAuthoredOrientation. For containers, each prefix snapshots the
 * registry keys, and each postfix binds the newly registered objects to the spawner's position
 * transforms through StructureObjectAnchor. BattleTotemOrientationGuard keeps a shrine upright and
 * resting on the ground for its first frames.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyPatch(typeof(BillySpawner), "Process")]
    internal static class BillySpawnerOrientationPatch
    {
        /// <summary>
        /// The rotation is read before Process runs and reaches Postfix through Harmony's __state.
        /// A null structure yields identity so Postfix still receives a value.
        /// </summary>
        private static void Prefix(GameObject newStructure, out Quaternion __state)
        {
            __state = newStructure != null ? newStructure.transform.rotation : Quaternion.identity;
        }

        /// <summary>
        /// Priority.Last runs this postfix after other postfixes on Process, so the captured
        /// rotation and ground hit are applied last.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GameObject newStructure, RaycastHit hit, Quaternion __state)
        {
            if (StructureOrientationFixes.IsBoatFixture(newStructure)) return;
            // The mask ~(1 << 2) covers every layer except Unity's built-in Ignore Raycast layer.
            // When relocation succeeds, its hit replaces the original one, so orientation and
            // position are restored against the new spot.
            if (newStructure != null && CaveNetwork.TryRelocateStructureOutsideEntrance(newStructure.transform.position, ~(1 << 2), out RaycastHit relocated))
                hit = relocated;
            StructureOrientationFixes.RestoreAuthoredOrientation(newStructure, __state, hit.normal, hit.point);
        }
    }

    [HarmonyPatch(typeof(ShrineInteractable), "SetId")]
    internal static class BattleTotemUprightPatch
    {
        /// <summary>
        /// Adding the guard only when none exists means repeated SetId calls reuse one component
        /// and restart its frame countdown through Initialize.
        /// </summary>
        private static void Postfix(ShrineInteractable __instance)
        {
            if (__instance == null) return;
            (__instance.GetComponent<BattleTotemOrientationGuard>()
             ?? __instance.gameObject.AddComponent<BattleTotemOrientationGuard>()).Initialize();
        }
    }

    /// <summary>
    /// Only the yaw is kept, so each Apply clears any pitch or roll, then shifts the object
    /// vertically until its lowest renderer sits slightly above the ground hit.
    /// </summary>
    internal sealed class BattleTotemOrientationGuard : MonoBehaviour
    {
        private float yaw;
        /// <summary>
        /// Number of further LateUpdate frames in which Apply runs again before the component
        /// disables itself.
        /// </summary>
        private int remainingFrames;
        internal void Initialize()
        {
            yaw = transform.eulerAngles.y;
            remainingFrames = 10;
            Apply();
        }
        private void LateUpdate()
        {
            // The post-decrement lets Apply run while the counter reads 10 down to 1, which is ten
            // LateUpdate calls after Initialize. On the eleventh call the component disables
            // itself.
            if (remainingFrames-- <= 0) { enabled = false; return; }
            Apply();
        }
        private void Apply()
        {
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // With no ground found, the totem is still levelled but its height is left unchanged.
            if (!StructureOrientationFixes.TryTerrainBelow(transform.position, ~(1 << 2), out RaycastHit hit)) return;
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return;
            // Bounds are in world space and include inactive children, so the lowest point of the
            // whole visual is measured.
            float lowest = renderers.Min(renderer => renderer.bounds.min.y);
            // The renderer bottom is placed 0.035 above the hit, and the shift is capped at 3.5
            // either way. For example, a hit at y=10 with the lowest bound at 9.5 raises the totem
            // by 0.535. With the lowest bound at 20, the raw -9.965 is clamped to -3.5.
            float correction = Mathf.Clamp(hit.point.y - lowest + 0.035f, -3.5f, 3.5f);
            transform.position += Vector3.up * correction;
            // Pushes the moved transform into the physics scene, so raycasts later in the same
            // frame see the new position.
            Physics.SyncTransforms();
        }
    }

    [HarmonyPatch(typeof(GenerateCamp), "SpawnObjects", new System.Type[] { typeof(GameObject), typeof(int), typeof(ConsistentRandom) })]
    internal static class CampPropOrientationPatch
    {
        // obj is the template passed into SpawnObjects, so every spawned copy is later restored to
        // this one rotation.
        private static void Prefix(GameObject obj, out Quaternion __state)
        {
            __state = obj != null ? obj.transform.rotation : Quaternion.identity;
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GenerateCamp __instance, List<GameObject> __result, Quaternion __state)
        {
            if (__result == null) return;
            foreach (GameObject entry in __result)
            {
                // Spawned objects with no ground below them are skipped and keep the rotation
                // SpawnObjects gave them.
                if (entry == null || !StructureOrientationFixes.TryTerrainBelow(entry.transform.position, __instance.whatIsGround, out RaycastHit hit)) continue;
                if (CaveNetwork.TryRelocateStructureOutsideEntrance(entry.transform.position, __instance.whatIsGround, out RaycastHit safeHit))
                    hit = safeHit;
                StructureOrientationFixes.RestoreAuthoredOrientation(entry, __state, hit.normal, hit.point);
            }
            // A single sync after the loop covers every object moved above.
            Physics.SyncTransforms();
        }
    }

    [HarmonyPatch(typeof(GenerateCamp), "SpawnObjects", new System.Type[] { typeof(StructureSpawner), typeof(int), typeof(ConsistentRandom) })]
    internal static class CampBuildingOrientationPatch
    {
        private static void Prefix(StructureSpawner houses, out Dictionary<string, Quaternion> __state)
        {
            // The dictionary holds each prefab's rotation under its PrefabKey, compared
            // case-insensitively. When two prefabs map to the same key, the later one in
            // structurePrefabs wins.
            __state = new Dictionary<string, Quaternion>(System.StringComparer.OrdinalIgnoreCase);
            if (houses?.structurePrefabs == null) return;
            foreach (StructureSpawner.WeightedSpawn entry in houses.structurePrefabs)
            {
                GameObject prefab = entry?.prefab;
                if (prefab != null) __state[StructureOrientationFixes.PrefabKey(prefab.name)] = prefab.transform.rotation;
            }
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GenerateCamp __instance, List<GameObject> __result, Dictionary<string, Quaternion> __state)
        {
            if (__result == null) return;
            foreach (GameObject entry in __result)
            {
                if (entry == null) continue;
                string key = StructureOrientationFixes.PrefabKey(entry.name);
                // Spawned instances are matched to their prefab by running their own name through
                // PrefabKey. An instance with no matching entry is restored to identity rotation.
                Quaternion authored = __state != null && __state.TryGetValue(key, out Quaternion rotation) ? rotation : Quaternion.identity;
                if (StructureOrientationFixes.TryTerrainBelow(entry.transform.position, __instance.whatIsGround, out RaycastHit hit))
                {
                    if (CaveNetwork.TryRelocateStructureOutsideEntrance(entry.transform.position, __instance.whatIsGround, out RaycastHit safeHit))
                        hit = safeHit;
                    StructureOrientationFixes.RestoreAuthoredOrientation(entry, authored, hit.normal, hit.point);
                }
            }
            Physics.SyncTransforms();
        }
    }

    /// <summary>
    /// Binding reparents the object under its anchor and zeroes its local position and rotation, so
    /// the object takes the anchor's exact pose and follows it from then on.
    /// </summary>
    internal sealed class StructureObjectAnchor : MonoBehaviour
    {
        private Transform anchor;

        internal void Bind(Transform value)
        {
            anchor = value;
            Snap();
        }

        private void Snap()
        {
            if (anchor == null) return;
            // worldPositionStays is true, but the local pose is zeroed straight afterwards anyway.
            // Skipping an existing parent avoids a redundant SetParent.
            if (transform.parent != anchor) transform.SetParent(anchor, true);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
        }
    }

    internal static class StructureSpawnAttachmentFixes
    {
        internal static Transform StructureRoot(Component spawner)
        {
            // transform.root is the topmost ancestor, so a spawner nested anywhere inside a
            // structure resolves to the structure's top object.
            return spawner != null ? spawner.transform.root : null;
        }

        /// <summary>
        /// existing holds the chest keys from before SetChests. Any key missing from it counts as
        /// newly spawned, and a null set treats every chest as new.
        /// </summary>
        internal static void ParentNewChests(SpawnChestsInLocations spawner, HashSet<int> existing)
        {
            Transform structure = StructureRoot(spawner);
            if (structure == null || ChestManager.Instance?.chests == null) return;
            List<Transform> anchors = (spawner.positions ?? System.Array.Empty<Transform>()).Where(value => value != null).ToList();
            List<Transform> created = new List<Transform>();
            foreach (KeyValuePair<int, Chest> entry in ChestManager.Instance.chests)
            {
                if (existing != null && existing.Contains(entry.Key) || entry.Value == null) continue;
                Transform objectRoot = entry.Value.transform.root;
                // A chest is a candidate if its root is the structure or lies within 6 units of a
                // spawn position (36 is 6 squared). Roots that already carry an anchor component
                // are left as they are.
                if (!(objectRoot == structure || objectRoot.IsChildOf(structure) || anchors.Any(anchor => (anchor.position - objectRoot.position).sqrMagnitude <= 36f))) continue;
                if (objectRoot.GetComponent<StructureObjectAnchor>() == null) created.Add(objectRoot);
            }
            BindSpawnedObjects(created, anchors);
        }

        internal static void ParentNewPowerupChests(SpawnPowerupsInLocations spawner, HashSet<int> existing)
        {
            Transform structure = StructureRoot(spawner);
            if (structure == null || ResourceManager.Instance?.list == null) return;
            List<Transform> anchors = (spawner.positions ?? System.Array.Empty<Transform>()).Where(value => value != null).ToList();
            List<Transform> created = new List<Transform>();
            foreach (KeyValuePair<int, GameObject> entry in ResourceManager.Instance.list)
            {
                // ResourceManager.list holds more than chests, so only entries with a
                // LootContainerInteract somewhere below them are handled. The structure itself is
                // excluded.
                if (existing != null && existing.Contains(entry.Key) || entry.Value == null || entry.Value == structure.gameObject
                    || entry.Value.GetComponentInChildren<LootContainerInteract>(true) == null) continue;
                Transform objectRoot = entry.Value.transform.root;
                if (!(objectRoot == structure || objectRoot.IsChildOf(structure) || anchors.Any(anchor => (anchor.position - objectRoot.position).sqrMagnitude <= 36f))) continue;
                if (objectRoot.GetComponent<StructureObjectAnchor>() == null) created.Add(objectRoot);
            }
            BindSpawnedObjects(created, anchors);
        }

        /// <summary>
        /// Greedy one-to-one matching: each pass binds the closest remaining object-anchor pair
        /// over all combinations, then removes both. Objects left over once the anchors run out
        /// stay unbound.
        /// </summary>
        private static void BindSpawnedObjects(IEnumerable<Transform> objects, IEnumerable<Transform> anchorValues)
        {
            List<Transform> anchors = (anchorValues ?? System.Array.Empty<Transform>()).Where(value => value != null).Distinct().ToList();
            List<Transform> unboundObjects = objects.Where(value => value != null && value.GetComponent<StructureObjectAnchor>() == null).Distinct()
                .OrderBy(value => value.GetInstanceID()).ToList();
            while (unboundObjects.Count > 0 && anchors.Count > 0)
            {
                Transform chosenObject = null, chosenAnchor = null;
                float best = float.PositiveInfinity;
                foreach (Transform objectRoot in unboundObjects)
                    foreach (Transform anchor in anchors)
                    {
                        float distance = (objectRoot.position - anchor.position).sqrMagnitude;
                        if (distance >= best) continue;
                        best = distance; chosenObject = objectRoot; chosenAnchor = anchor;
                    }
                // When every distance is infinite no pair is chosen, and breaking here stops the
                // loop from repeating forever.
                if (chosenObject == null || chosenAnchor == null) break;
                Bind(chosenObject, chosenAnchor);
                unboundObjects.Remove(chosenObject); anchors.Remove(chosenAnchor);
            }
        }

        private static void Bind(Transform objectRoot, Transform anchor)
        {
            // Refuses to bind an object to itself or to an anchor inside its own hierarchy,
            // because parenting the object under its own descendant would form a cycle. This
            // covers the structure root being passed as a candidate.
            if (objectRoot == null || anchor == null || objectRoot == anchor || anchor.IsChildOf(objectRoot)) return;
            (objectRoot.GetComponent<StructureObjectAnchor>() ?? objectRoot.gameObject.AddComponent<StructureObjectAnchor>()).Bind(anchor);
        }

        /// <summary>
        /// Unlike the greedy matcher, each nearby object is bound to its nearest anchor, so several
        /// objects may share one anchor. Chest and powerup positions form one pool, and an object
        /// must be within 1.5 units of an anchor (2.25 is 1.5 squared).
        /// </summary>
        internal static void AttachNearbyGeneratedContents(GameObject structure)
        {
            if (structure == null) return;
            List<Transform> anchors = structure.GetComponentsInChildren<SpawnChestsInLocations>(true)
                .SelectMany(value => value.positions ?? System.Array.Empty<Transform>()).Where(value => value != null).ToList();
            anchors.AddRange(structure.GetComponentsInChildren<SpawnPowerupsInLocations>(true)
                .SelectMany(value => value.positions ?? System.Array.Empty<Transform>()).Where(value => value != null));
            if (anchors.Count == 0) return;

            if (ChestManager.Instance?.chests != null)
                foreach (Chest chest in ChestManager.Instance.chests.Values.Where(value => value != null))
                {
                    // A chest's parent is treated as its object root when it has one, so any
                    // wrapper object moves together with the chest.
                    Transform objectRoot = chest.transform.parent != null ? chest.transform.parent : chest.transform;
                    // Once bound, an object sits under an anchor inside the structure, so this
                    // check skips it on later calls.
                    if (objectRoot == structure.transform || objectRoot.IsChildOf(structure.transform)
                        || !anchors.Any(anchor => (anchor.position - objectRoot.position).sqrMagnitude <= 2.25f)) continue;
                    Bind(objectRoot, anchors.OrderBy(anchor => (anchor.position - objectRoot.position).sqrMagnitude).First());
                }
            if (ResourceManager.Instance?.list == null) return;
            foreach (GameObject candidate in ResourceManager.Instance.list.Values.Where(value => value != null && value != structure))
            {
                if (candidate.transform.IsChildOf(structure.transform) || candidate.GetComponentInChildren<LootContainerInteract>(true) == null
                    || !anchors.Any(anchor => (anchor.position - candidate.transform.position).sqrMagnitude <= 2.25f)) continue;
                Bind(candidate.transform, anchors.OrderBy(anchor => (anchor.position - candidate.transform.position).sqrMagnitude).First());
            }
        }

        /// <summary>
        /// Binds every chest and loot container inside the structure that has no anchor above it.
        /// It returns how many objects were handed to Bind, including any that Bind declined.
        /// </summary>
        internal static int ValidateAttachedContents(GameObject structure)
        {
            if (structure == null) return 0;
            List<Transform> anchors = structure.GetComponentsInChildren<SpawnChestsInLocations>(true)
                .SelectMany(value => value.positions ?? System.Array.Empty<Transform>()).Where(value => value != null).ToList();
            List<Transform> powerupAnchors = structure.GetComponentsInChildren<SpawnPowerupsInLocations>(true)
                .SelectMany(value => value.positions ?? System.Array.Empty<Transform>()).Where(value => value != null).ToList();
            int correction = 0;
            foreach (Chest chest in structure.GetComponentsInChildren<Chest>(true))
            {
                if (chest == null || anchors.Count == 0 || chest.GetComponentInParent<StructureObjectAnchor>() != null) continue;
                Transform objectRoot = chest.transform.parent != null ? chest.transform.parent : chest.transform;
                Transform anchor = anchors.OrderBy(value => (value.position - objectRoot.position).sqrMagnitude).First();
                Bind(objectRoot, anchor);
                correction++;
            }
            foreach (LootContainerInteract loot in structure.GetComponentsInChildren<LootContainerInteract>(true))
            {
                if (loot == null || powerupAnchors.Count == 0 || loot.GetComponentInParent<StructureObjectAnchor>() != null) continue;
                // Loot containers are bound by their ancestor directly under the structure, not by
                // the container component's own object.
                Transform objectRoot = FindRegisteredContainerRoot(structure.transform, loot.transform);
                if (objectRoot == null || objectRoot == structure.transform) continue;
                Transform anchor = powerupAnchors.OrderBy(value => (value.position - objectRoot.position).sqrMagnitude).First();
                Bind(objectRoot, anchor);
                correction++;
            }
            return correction;
        }

        /// <summary>
        /// Climbs until the next parent is the structure or there is none. The result is null only
        /// when the climb ends on the structure itself.
        /// </summary>
        private static Transform FindRegisteredContainerRoot(Transform structure, Transform child)
        {
            Transform current = child;
            while (current.parent != null && current.parent != structure) current = current.parent;
            return current == structure ? null : current;
        }
    }

    [HarmonyPatch(typeof(SpawnChestsInLocations), "SetChests")]
    internal static class StructureChestParentPatch
    {
        private static void Prefix(out HashSet<int> __state)
        {
            // The key snapshot lets the postfix tell which chests SetChests registered. An empty
            // set is used when the manager or its dictionary is missing.
            __state = ChestManager.Instance?.chests != null ? new HashSet<int>(ChestManager.Instance.chests.Keys) : new HashSet<int>();
        }
        private static void Postfix(SpawnChestsInLocations __instance, HashSet<int> __state)
        {
            StructureSpawnAttachmentFixes.ParentNewChests(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(SpawnPowerupsInLocations), "SetChests")]
    internal static class StructurePowerupChestParentPatch
    {
        private static void Prefix(out HashSet<int> __state)
        {
            // Same snapshot approach for the resource registry, whose new keys mark the containers
            // spawned by this SetChests call.
            __state = ResourceManager.Instance?.list != null ? new HashSet<int>(ResourceManager.Instance.list.Keys) : new HashSet<int>();
        }
        private static void Postfix(SpawnPowerupsInLocations __instance, HashSet<int> __state)
        {
            StructureSpawnAttachmentFixes.ParentNewPowerupChests(__instance, __state);
        }
    }
}
