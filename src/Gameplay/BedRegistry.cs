/*
 * Builds a craftable, placeable bed at runtime from the game's own Wood Floor item, then adds it
 * to the item catalog and to the crafting menus. Install must run first. It builds the mesh, the
 * scaled preview mesh and the atlas texture and caches them in static fields. It then renders the
 * icon, clones the floor prefab into the bed prefab and publishes the result through Item.
 * InjectCrafting places Item in a building tab of a given CraftingUI, and IsCraftingReady reports
 * whether any loaded CraftingUI already holds it beside Wood Floor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// Registers the craftable bed item, its buildable prefab and its crafting entry.
    /// </summary>
    internal static class BedRegistry
    {
        /// <summary>
        /// Null until Install finds or builds the bed. While it is null, InjectCrafting does
        /// nothing and IsCraftingReady returns false.
        /// </summary>
        internal static InventoryItem Item { get; private set; }
        /// <summary>
        /// Engine object name that marks the bed among catalog items. Install matches on it, not on
        /// the player-facing name "Bed", to detect an earlier registration.
        /// </summary>
        private const string AssetName = "MuckReplayable_Bed";
        /// <summary>
        /// Per-axis scale from model units to built size. It is applied to the prefab's visual
        /// child, and ScaleBuiltPoint bakes it into the preview mesh and the collider sizes.
        /// </summary>
        private const float BuiltWidthScale = 2.4f;
        private const float BuiltHeightScale = 1.5f;
        private const float BuiltLengthScale = 3.75f;
        /// <summary>
        /// Cached across Install calls, so a later install reuses the same mesh, preview mesh and
        /// texture instead of building new ones.
        /// </summary>
        private static Mesh mesh;
        private static Mesh previewMesh;
        private static Texture2D texture;

        /// <summary>
        /// Returns early if the manager's item tables are missing. If a bed already exists, it only
        /// re-adds that bed to the catalog. If any source item is absent, it logs a warning and
        /// skips. Otherwise it builds the item from the Wood Floor template and registers it.
        /// </summary>
        internal static void Install(ItemManager manager)
        {
            if (manager?.allItems == null || manager.allScriptableItems == null) return;

            // The cast reaches the engine object name, which is set to AssetName below. That name
            // is separate from the item's own name member, which holds "Bed".
            Item = manager.allItems.Values.FirstOrDefault(
                value => value != null && ((UnityEngine.Object)value).name == AssetName);
            if (Item != null)
            {
                ItemCatalogUtilities.EnsureCatalogContains(manager, Item);
                return;
            }

            InventoryItem woodFloor = manager.allItems.Values.FirstOrDefault(value => value != null && value.name == "Wood Floor");
            InventoryItem wood = manager.allItems.Values.FirstOrDefault(value => value != null && value.name == "Wood");
            InventoryItem flax = manager.allItems.Values.FirstOrDefault(value => value != null && value.name == "Flax Fibers");
            InventoryItem workbench = manager.allItems.Values.FirstOrDefault(value => value != null && value.name == "Workbench");
            // Wood Floor supplies both the prefab and the material to clone, so both must exist.
            // Wood and Flax Fibers are the ingredients, and Workbench is the required station.
            if (woodFloor?.prefab == null || woodFloor.material == null || wood == null || flax == null || workbench == null)
            {
                Plugin.Log.LogWarning("Bed registration skipped because Wood Floor, Wood, Flax Fibers, or Workbench was unavailable.");
                return;
            }

            // Order matters here: previewMesh is scaled from mesh, and texture must be set before
            // CreateIcon, whose fallback sprite uses it.
            mesh = mesh != null ? mesh : CreateBedMesh();
            previewMesh = previewMesh != null ? previewMesh : CreateScaledPreviewMesh(mesh);
            texture = texture != null ? texture : CreateBedTexture();

            InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
            ((UnityEngine.Object)item).name = AssetName;
            item.id = ItemCatalogUtilities.NextId(manager);
            item.name = "Bed";
            item.description = "Sleep at night. When every living player is in a bed, night passes seven times faster.";
            item.type = InventoryItem.ItemType.Item;
            item.tag = InventoryItem.ItemTag.None;
            item.tier = 1;
            item.stackable = true;
            item.max = 20;
            item.amount = 1;
            item.craftable = true;
            item.craftAmount = 1;
            item.stationRequirement = workbench;
            // Recipe: 10 Wood and 5 Flax Fibers at the Workbench, yielding one bed per craft.
            item.requirements = new[]
            {
                new InventoryItem.CraftRequirement { item = wood, amount = 10 },
                new InventoryItem.CraftRequirement { item = flax, amount = 5 }
            };
            // The item mesh is the copy with the built scale baked into its vertices, so it
            // matches the size of the placed bed. The prefab's visual child gets the same scale
            // from its transform instead.
            item.mesh = previewMesh;
            // Cloned so that replacing the texture and gloss does not change woodFloor.material
            // itself.
            item.material = UnityEngine.Object.Instantiate(woodFloor.material);
            item.material.name = "Muck Replayable Bed Material";
            item.material.mainTexture = texture;
            // These guards skip shaders that lack the property. The white tint leaves the atlas
            // colors unchanged.
            if (item.material.HasProperty("_Color")) item.material.color = Color.white;
            if (item.material.HasProperty("_Glossiness")) item.material.SetFloat("_Glossiness", 0.08f);
            // Rendered only after the material is complete, so the icon shows the final texture.
            item.sprite = CreateIcon(previewMesh, item.material);
            item.rotationOffset = new Vector3(14f, 34f, -7f);
            item.positionOffset = new Vector3(-0.05f, -0.30f, 0.54f);
            item.scale = 0.12f;
            item.buildable = true;
            item.grid = false;
            item.buildRotation = Vector3.zero;
            item.prefab = CreatePrefab(woodFloor.prefab, manager, item, item.material);
            item.attackTypes = Array.Empty<MobType.Weakness>();

            // These assets persist across scene loads. The prefab and meshes are marked persistent
            // inside their own builders.
            UnityEngine.Object.DontDestroyOnLoad(item);
            UnityEngine.Object.DontDestroyOnLoad(item.material);
            UnityEngine.Object.DontDestroyOnLoad(texture);
            ItemCatalogUtilities.Register(manager, item);
            Item = item;
            Plugin.Log.LogInfo($"Registered craftable Bed (item ID {item.id}).");
        }

        /// <summary>
        /// Acts only on the workbench's crafting UI or on a UI whose tabs list a Wood Axe; other
        /// menus are left untouched.
        /// </summary>
        internal static void InjectCrafting(CraftingUI crafting)
        {
            if (Item == null || crafting?.tabs == null) return;
            if (OtherInput.Instance?.workbench != crafting
                && !crafting.tabs.Any(tab => (tab?.items ?? Array.Empty<InventoryItem>())
                    .Any(value => value != null && value.name == "Wood Axe")))
            {
                return;
            }

            // The first tab holding Wood Floor plus either Wood Wall or Workbench counts as the
            // building tab.
            foreach (CraftingUI.Tab tab in crafting.tabs)
            {
                InventoryItem[] category = tab?.items ?? Array.Empty<InventoryItem>();
                if (!category.Any(value => value != null && value.name == "Wood Floor")
                    || !category.Any(value => value != null && (value.name == "Wood Wall" || value.name == "Workbench")))
                {
                    continue;
                }

                // Appends the bed, drops null entries and keeps the first item per id. Calling
                // again on the same UI therefore adds no duplicate and keeps the existing order:
                // [Wood Floor, Bed] plus Bed stays [Wood Floor, Bed].
                tab.items = category.Concat(new[] { Item })
                    .Where(value => value != null)
                    .GroupBy(value => value.id)
                    .Select(group => group.First())
                    .ToArray();
                return;
            }

            // No building tab was found, so the bed goes into the last tab.
            if (crafting.tabs.Length > 0)
            {
                int lastIndex = crafting.tabs.Length - 1;
                InventoryItem[] category = crafting.tabs[lastIndex]?.items ?? Array.Empty<InventoryItem>();
                // Same append and id de-duplication as for the building tab.
                crafting.tabs[lastIndex].items = category.Concat(new[] { Item })
                    .Where(value => value != null)
                    .GroupBy(value => value.id)
                    .Select(group => group.First())
                    .ToArray();
            }
        }

        /// <summary>
        /// Searches every CraftingUI object returned by FindObjectsOfTypeAll, including inactive
        /// ones, for a tab holding both the bed's id and Wood Floor. A bed placed by the last-tab
        /// fallback counts only if that tab also has Wood Floor.
        /// </summary>
        internal static bool IsCraftingReady()
        {
            return Item != null && Resources.FindObjectsOfTypeAll<CraftingUI>()
                .Any(crafting => (crafting?.tabs ?? Array.Empty<CraftingUI.Tab>())
                    .Any(tab =>
                    {
                        InventoryItem[] category = tab?.items ?? Array.Empty<InventoryItem>();
                        return category.Any(value => value != null && value.id == Item.id)
                            && category.Any(value => value != null && value.name == "Wood Floor");
                    }));
        }

        /// <summary>
        /// Turns a clone of the Wood Floor prefab into the bed. It hides the original renderers and
        /// keeps one solid collider as the hit box. It then sets the Hitable to drop one bed and
        /// adds a visual child and an interaction trigger child.
        /// </summary>
        private static GameObject CreatePrefab(GameObject source, ItemManager manager,
            InventoryItem bed, Material material)
        {
            GameObject prefab = UnityEngine.Object.Instantiate(source);
            prefab.name = "Muck Replayable Bed Prefab";
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The floor's own renderers are disabled; the bed is drawn only by the Bed Visual
                // child.
                renderer.enabled = false;
                renderer.sharedMaterial = material;
            }

            var hitable = prefab.GetComponentInChildren<HitableResource>(true);
            Collider groundCollider = null;
            // Disables every collider except the first non-trigger one on the HitableResource's
            // own object, which is kept as groundCollider.
            foreach (Collider prefabCollider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (prefabCollider.isTrigger)
                {
                    prefabCollider.enabled = false;
                    continue;
                }

                if (groundCollider == null && hitable != null
                    && prefabCollider.transform == hitable.transform)
                {
                    groundCollider = prefabCollider;
                    continue;
                }

                prefabCollider.enabled = false;
            }

            var hitCollider = groundCollider as BoxCollider;
            // Runs when the kept collider is not a box or none was kept. A new BoxCollider
            // replaces it, and reflection points Hitable's private hitCollider field at it. The
            // null-conditional skips that assignment if the field is not found.
            if (hitCollider == null && hitable != null)
            {
                if (groundCollider != null) groundCollider.enabled = false;
                hitCollider = hitable.gameObject.AddComponent<BoxCollider>();
                HarmonyLib.AccessTools.Field(typeof(Hitable), "hitCollider")?.SetValue(hitable, hitCollider);
            }

            if (hitCollider != null)
            {
                hitCollider.enabled = true;
                hitCollider.isTrigger = false;
                // After scaling, the center becomes (0, 0.765, 0) and the size (3.72, 1.53,
                // 9.5625).
                hitCollider.center = ScaleBuiltPoint(new Vector3(0f, 0.51f, 0f));
                hitCollider.size = ScaleBuiltPoint(new Vector3(1.55f, 1.02f, 2.55f));
            }

            if (hitable != null)
            {
                // Breaking the bed yields exactly one bed and no extra drops; hp starts at the
                // maxHp of 35.
                hitable.entityName = "Bed";
                hitable.dropItem = bed;
                hitable.dropExtra = Array.Empty<InventoryItem>();
                hitable.dropChance = Array.Empty<float>();
                hitable.amount = 1;
                hitable.maxHp = 35;
                hitable.hp = 35;
                hitable.compatibleItem = InventoryItem.ItemType.Tool;
                hitable.minTier = 0;
            }

            var visual = new GameObject("Bed Visual");
            visual.transform.SetParent(prefab.transform, false);
            // Scale lives on this transform, so the shared mesh stays in model units.
            // ScaleBuiltPoint uses the same three constants, which keeps the colliders aligned
            // with the visual.
            visual.transform.localScale = new Vector3(BuiltWidthScale, BuiltHeightScale, BuiltLengthScale);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = material;

            var interaction = new GameObject("Bed Interaction");
            interaction.transform.SetParent(prefab.transform, false);
            // After scaling, the trigger sits at (0, 0.93, 0) with size (4.32, 1.875, 10.5),
            // larger on every axis than the hit box.
            interaction.transform.localPosition = ScaleBuiltPoint(new Vector3(0f, 0.62f, 0f));
            var triggerCollider = interaction.AddComponent<BoxCollider>();
            triggerCollider.isTrigger = true;
            triggerCollider.size = ScaleBuiltPoint(new Vector3(1.8f, 1.25f, 2.8f));
            // Copies the layer of the game's chest interaction object when the Chest item and its
            // ChestInteract are found; otherwise it uses the prefab's own layer.
            ChestInteract nativeChest = manager.allItems.Values
                .FirstOrDefault(value => value != null && value.name == "Chest")
                ?.prefab?.GetComponentInChildren<ChestInteract>(true);
            interaction.layer = nativeChest != null
                ? nativeChest.gameObject.layer : prefab.layer;
            interaction.AddComponent<BedInteract>();

            // The template stays inactive, parked 10000 units down and persistent across scenes.
            prefab.transform.position = Vector3.down * 10000f;
            prefab.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            return prefab;
        }

        /// <summary>
        /// Converts a model-space point to built size per axis; for example, (1, 1, 1) becomes
        /// (2.4, 1.5, 3.75).
        /// </summary>
        internal static Vector3 ScaleBuiltPoint(Vector3 point)
        {
            return new Vector3(point.x * BuiltWidthScale, point.y * BuiltHeightScale,
                point.z * BuiltLengthScale);
        }

        /// <summary>
        /// Builds a separate mesh with the built scale baked into each vertex. The source is not
        /// modified, because Mesh.vertices returns a copy.
        /// </summary>
        private static Mesh CreateScaledPreviewMesh(Mesh source)
        {
            Vector3[] vertices = source.vertices;
            for (int index = 0; index < vertices.Length; index++)
                vertices[index] = ScaleBuiltPoint(vertices[index]);
            var scaled = new Mesh
            {
                name = "Muck Replayable Bed Placement Preview",
                vertices = vertices,
                uv = source.uv,
                triangles = source.triangles
            };
            // Normals are recomputed because non-uniform scaling changes their directions; the
            // bounds follow the new vertices.
            scaled.RecalculateNormals();
            scaled.RecalculateBounds();
            UnityEngine.Object.DontDestroyOnLoad(scaled);
            return scaled;
        }

        /// <summary>
        /// Assembles the bed from 15 axis-aligned boxes in model units, about 1.5 wide, 2.3 long
        /// and 1.6 tall, with the floor at y = 0. Each box adds 24 vertices and 36 indices, 360
        /// vertices in all.
        /// </summary>
        private static Mesh CreateBedMesh()
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            // Each rect covers one quarter-width strip of CreateBedTexture (32 of 128 pixels) with
            // a 0.01 margin on each side. For example, woodUv spans u 0.01 to 0.24 inside the
            // strip 0 to 0.25, so bilinear sampling stays within one color.
            Rect woodUv = new Rect(.010f, .030f, .230f, .940f);
            Rect linenUv = new Rect(.260f, .030f, .230f, .940f);
            Rect plushUv = new Rect(.510f, .030f, .230f, .940f);
            Rect darkWoodUv = new Rect(.760f, .030f, .230f, .940f);

            // Four corner legs, each reaching from the floor to y = 0.44.
            AddBox(vertices, uvs, triangles, new Vector3(-.68f, .22f, -1.06f),
                new Vector3(.14f, .44f, .14f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(.68f, .22f, -1.06f),
                new Vector3(.14f, .44f, .14f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(-.68f, .22f, 1.06f),
                new Vector3(.14f, .44f, .14f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(.68f, .22f, 1.06f),
                new Vector3(.14f, .44f, .14f), woodUv);
            // Side and end rails centered at y = 0.43 around the frame.
            AddBox(vertices, uvs, triangles, new Vector3(-.68f, .43f, 0f),
                new Vector3(.13f, .24f, 2.30f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(.68f, .43f, 0f),
                new Vector3(.13f, .24f, 2.30f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(0f, .43f, 1.08f),
                new Vector3(1.48f, .24f, .13f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(0f, .43f, -1.08f),
                new Vector3(1.48f, .24f, .13f), woodUv);
            // A slab above the rails using the plushUv strip, with two thinner boxes on top of it.
            AddBox(vertices, uvs, triangles, new Vector3(0f, .63f, 0f),
                new Vector3(1.34f, .27f, 2.16f), plushUv);
            AddBox(vertices, uvs, triangles, new Vector3(0f, .80f, .30f),
                new Vector3(1.37f, .075f, 1.48f), linenUv);
            AddBox(vertices, uvs, triangles, new Vector3(0f, .81f, -.77f),
                new Vector3(.92f, .13f, .39f), darkWoodUv);
            // Two tall posts and two crossbars at z = -1.075 form a raised end of the frame.
            AddBox(vertices, uvs, triangles, new Vector3(-.67f, .92f, -1.075f),
                new Vector3(.14f, 1.35f, .13f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(.67f, .92f, -1.075f),
                new Vector3(.14f, 1.35f, .13f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(0f, 1.12f, -1.075f),
                new Vector3(1.34f, .20f, .13f), woodUv);
            AddBox(vertices, uvs, triangles, new Vector3(0f, .80f, -1.075f),
                new Vector3(1.34f, .13f, .13f), woodUv);

            var mesh = new Mesh
            {
                name = "Muck Replayable Bed Mesh",
                vertices = vertices.ToArray(),
                uv = uvs.ToArray(),
                triangles = triangles.ToArray()
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            UnityEngine.Object.DontDestroyOnLoad(mesh);
            return mesh;
        }

        /// <summary>
        /// Gives each face its own four vertices, so RecalculateNormals produces flat faces with
        /// hard edges instead of averaging normals across shared corners.
        /// </summary>
        private static void AddBox(List<Vector3> vertices, List<Vector2> uvs,
            List<int> triangles, Vector3 center, Vector3 size, Rect uv)
        {
            Vector3 half = size * .5f;
            // Corners 0 to 3 lie on the -z side and 4 to 7 on the +z side; each set goes around
            // starting from the bottom-left.
            Vector3[] corners =
            {
                center + new Vector3(-half.x, -half.y, -half.z),
                center + new Vector3(half.x, -half.y, -half.z),
                center + new Vector3(half.x, half.y, -half.z),
                center + new Vector3(-half.x, half.y, -half.z),
                center + new Vector3(-half.x, -half.y, half.z),
                center + new Vector3(half.x, -half.y, half.z),
                center + new Vector3(half.x, half.y, half.z),
                center + new Vector3(-half.x, half.y, half.z)
            };
            // Each face lists four corners in winding order. The -z face 0, 3, 2, 1 is clockwise
            // seen from outside, which Unity treats as the front.
            int[][] faces =
            {
                new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
                new[] { 3, 7, 6, 2 }, new[] { 1, 2, 6, 5 }, new[] { 0, 4, 7, 3 }
            };
            foreach (int[] face in faces)
            {
                int baseIndex = vertices.Count;
                foreach (int corner in face) vertices.Add(corners[corner]);
                // The whole UV rect is stretched over every face in the same corner order.
                uvs.Add(new Vector2(uv.xMin, uv.yMin));
                uvs.Add(new Vector2(uv.xMin, uv.yMax));
                uvs.Add(new Vector2(uv.xMax, uv.yMax));
                uvs.Add(new Vector2(uv.xMax, uv.yMin));
                // Two triangles split each face along its first-to-third diagonal.
                triangles.Add(baseIndex); triangles.Add(baseIndex + 1); triangles.Add(baseIndex + 2);
                triangles.Add(baseIndex); triangles.Add(baseIndex + 2); triangles.Add(baseIndex + 3);
            }
        }

        /// <summary>
        /// Paints a 128 by 128 atlas of four 32-pixel vertical strips, each a base color with its
        /// own pattern, matching the UV rects in CreateBedMesh.
        /// </summary>
        private static Texture2D CreateBedTexture()
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
            {
                name = "Muck Replayable Bed Atlas",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Repeat
            };
            const int size = 128;
            var pixels = new Color[size * size];
            Color[] colors =
            {
                new Color(.39f, .20f, .085f),
                new Color(.70f, .15f, .12f),
                new Color(.80f, .72f, .55f),
                new Color(.94f, .88f, .73f)
            };
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps columns 0-31 to strip 0, and so on, up to columns 96-127 for strip 3.
                    int stripe = Mathf.Clamp(x / 32, 0, 3);
                    // A repeating variation between -0.06 and 0.06. At x = 0, y = 0 it is (0/18 -
                    // 0.5) * 0.12 = -0.06, which darkens that pixel by 6 percent.
                    float noise = (((x * 13 + y * 7) % 19) / 18f - .5f) * .12f;
                    if (stripe == 0)
                        noise += Mathf.Sin(y * .34f + x * .07f) * .055f;
                    // Strip 1 gets dark lines two columns wide every 17 columns, shifted by one
                    // column per three rows.
                    if (stripe == 1 && (x + y / 3) % 17 < 2)
                        noise -= .10f;
                    // Strips 2 and 3 keep only 38 percent of the variation.
                    if (stripe >= 2) noise *= .38f;
                    // Positive noise blends toward white and negative toward black, by its
                    // absolute value.
                    pixels[y * size + x] = Color.Lerp(colors[stripe],
                        noise >= 0f ? Color.white : Color.black, Mathf.Abs(noise));
                }
            }
            texture.SetPixels(pixels);
            // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read back
            // afterwards.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Renders the mesh once into a 256-pixel sprite using an offscreen camera and two lights.
        /// Everything is on layer 31, so the camera's culling mask sees only this model. On any
        /// exception it falls back to a sprite of the static bed texture, which must already be
        /// built.
        /// </summary>
        private static Sprite CreateIcon(Mesh iconMesh, Material iconMaterial)
        {
            GameObject model = null;
            GameObject cameraObject = null;
            GameObject keyLightObject = null;
            GameObject fillLightObject = null;
            RenderTexture target = null;
            RenderTexture previousTarget = RenderTexture.active;
            try
            {
                model = new GameObject("Bed Icon Model") { layer = 31 };
                model.AddComponent<MeshFilter>().sharedMesh = iconMesh;
                model.AddComponent<MeshRenderer>().sharedMaterial = iconMaterial;
                Bounds bounds = iconMesh.bounds;
                Vector3 focus = bounds.center + Vector3.up * .10f;

                cameraObject = new GameObject("Bed Icon Camera") { layer = 31 };
                var camera = cameraObject.AddComponent<Camera>();
                // Disabled so it renders only on the explicit Render call below.
                camera.enabled = false;
                camera.orthographic = true;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.clear;
                camera.cullingMask = 1 << 31;
                camera.nearClipPlane = .05f;
                camera.farClipPlane = 80f;
                camera.allowHDR = false;
                camera.allowMSAA = true;
                camera.transform.position = focus + new Vector3(10f, 8f, -13f);
                camera.transform.LookAt(focus);

                // Projects the eight corners of the bounds onto the camera's up and right axes and
                // keeps the largest distance from the focus, so the orthographic view fits the
                // whole model.
                float halfSize = 0f;
                Vector3 extents = bounds.extents;
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            var offset = bounds.center
                                + Vector3.Scale(extents, new Vector3(x, y, z)) - focus;
                            halfSize = Mathf.Max(halfSize,
                                Mathf.Abs(Vector3.Dot(offset, camera.transform.up)));
                            halfSize = Mathf.Max(halfSize,
                                Mathf.Abs(Vector3.Dot(offset, camera.transform.right)));
                        }
                // Adds a 16 percent margin with a floor of 2, so any halfSize below about 1.72
                // yields 2.
                camera.orthographicSize = Mathf.Max(2.0f, halfSize * 1.16f);

                keyLightObject = new GameObject("Bed Icon Key Light") { layer = 31 };
                Light key = keyLightObject.AddComponent<Light>();
                key.type = LightType.Directional;
                key.intensity = 1.15f;
                key.color = new Color(1f, .88f, .72f);
                // The light culling mask limits each light to the icon layer.
                key.cullingMask = 1 << 31;
                key.transform.rotation = Quaternion.Euler(42f, -32f, 0f);

                fillLightObject = new GameObject("Bed Icon Fill Light") { layer = 31 };
                Light fill = fillLightObject.AddComponent<Light>();
                fill.type = LightType.Directional;
                fill.intensity = .48f;
                fill.color = new Color(.58f, .74f, 1f);
                fill.cullingMask = 1 << 31;
                fill.transform.rotation = Quaternion.Euler(28f, 148f, 0f);

                target = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32)
                {
                    name = "Bed Icon Render",
                    antiAliasing = 4
                };
                camera.targetTexture = target;
                camera.Render();

                // ReadPixels copies from the active render texture, so the target must be made
                // active first.
                RenderTexture.active = target;
                var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false)
                {
                    name = "Bed 3D Model Icon",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                texture.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0, false);
                texture.Apply(false, true);
                // At 128 pixels per unit, the 256-pixel sprite is two units wide and pivoted at
                // its center.
                Sprite icon = Sprite.Create(texture, new Rect(0f, 0f, 256f, 256f),
                    new Vector2(.5f, .5f), 128f);
                icon.name = "Bed 3D Model Icon";
                UnityEngine.Object.DontDestroyOnLoad(texture);
                UnityEngine.Object.DontDestroyOnLoad(icon);
                return icon;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not render the bed model icon; using the bed texture instead: "
                    + exception.Message);
                // Here texture is the static atlas field, because the local texture from the try
                // block is out of scope.
                Sprite fallback = Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 128f);
                UnityEngine.Object.DontDestroyOnLoad(fallback);
                return fallback;
            }
            finally
            {
                // Runs after both success and failure, restoring the previous render target and
                // destroying every temporary object created.
                RenderTexture.active = previousTarget;
                if (target != null)
                {
                    target.Release();
                    UnityEngine.Object.DestroyImmediate(target);
                }
                if (model != null) UnityEngine.Object.DestroyImmediate(model);
                if (cameraObject != null) UnityEngine.Object.DestroyImmediate(cameraObject);
                if (keyLightObject != null) UnityEngine.Object.DestroyImmediate(keyLightObject);
                if (fillLightObject != null) UnityEngine.Object.DestroyImmediate(fillLightObject);
            }
        }

        /// <summary>
        /// Fills a quad as two triangles sharing the a-c diagonal, so a, b, c and d must go around
        /// the quad in order.
        /// </summary>
        private static void FillQuad(Color[] pixels, int size, Vector2 a, Vector2 b,
            Vector2 c, Vector2 d, Color color)
        {
            FillTriangle(pixels, size, a, b, c, color);
            FillTriangle(pixels, size, a, c, d, color);
        }

        /// <summary>
        /// Fills pixels whose centers lie inside the triangle, testing only its bounding box
        /// clamped to the image. Each edge function is divided by the signed area, so inside points
        /// give three non-negative values for either winding. The -0.001 tolerance keeps pixels
        /// lying exactly on an edge, and triangles with area under 0.001 are skipped.
        /// </summary>
        private static void FillTriangle(Color[] pixels, int size, Vector2 a, Vector2 b,
            Vector2 c, Color color)
        {
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, size - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, size - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, size - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, size - 1);
            float area = Cross(b - a, c - a);
            if (Mathf.Abs(area) < .001f) return;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    var p = new Vector2(x + .5f, y + .5f);
                    float ab = Cross(b - a, p - a) / area;
                    float bc = Cross(c - b, p - b) / area;
                    float ca = Cross(a - c, p - c) / area;
                    if (ab >= -.001f && bc >= -.001f && ca >= -.001f)
                        pixels[y * size + x] = color;
                }
        }

        /// <summary>
        /// Z component of the 2D cross product, positive when b turns counterclockwise from a; for
        /// example, Cross((1, 0), (0, 1)) = 1.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
    }
}
