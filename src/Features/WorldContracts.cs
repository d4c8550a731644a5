/*
 * Shows the active world contracts in an on-screen panel while a match is playing, records
 * contract progress from game events, and checks that a world-expansion save survives a restart.
 * Each frame, Update keeps the contract list current and OnGUI lays out a panel in the right half
 * of the safe area, steering around rectangles covered by live game UI. TryPlaceHud does that
 * placement, and AuditLayout exercises it on fixed sizes. Harmony patches register a network
 * handler for contract progress and report mob kills and shrine removals to WorldContractService.
 * The restore check loads an expected save in Prepare before StartGame, seeds a test scene in
 * PopulateTestScene when no snapshot is loaded, and compares a fresh capture against the snapshot
 * in Verify.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace MuckReforged
{
    internal sealed class WorldContractController : MonoBehaviour
    {
        /// <summary>
        /// Screen rectangles in GUI coordinates (origin top-left) that game UI covers this frame.
        /// They are rebuilt at the start of every OnGUI pass and handed to TryPlaceHud as
        /// obstacles.
        /// </summary>
        private readonly List<Rect> occupied = new List<Rect>();
        /// <summary>
        /// Reused buffers for GetComponentsInChildren and GetWorldCorners, so scanning the UI does
        /// not allocate a new list or array per graphic on every GUI pass.
        /// </summary>
        private readonly List<UnityEngine.UI.Graphic> graphics = new List<UnityEngine.UI.Graphic>();
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Unscaled-time deadline for the next inventory scan.
        /// </summary>
        private float nextInventoryCheck;
        /// <summary>
        /// Built once from the theme styles after ReforgedGuiTheme.Ensure has run, then reused.
        /// Fonts are reapplied on every pass by ApplyGuiFont.
        /// </summary>
        private GUIStyle title, body, entry;
        private const float Padding = 12f, Gap = 8f;

        private void Update()
        {
            if (GameManager.instance == null || GameManager.state != GameManager.GameState.Playing) return;
            // Called every frame. The day is clamped so a negative currentDay never reaches
            // Ensure.
            WorldContractService.Ensure(Mathf.Max(0, GameManager.instance.currentDay), GameManager.GetSeed());
            // The inventory is scanned at most every half second of unscaled time, so it keeps
            // ticking while timeScale is zero. Host sync runs every frame.
            if (Time.unscaledTime >= nextInventoryCheck) { nextInventoryCheck = Time.unscaledTime + 0.5f; WorldContractService.TickInventory(); }
            WorldContractService.TickHostSync();
        }

        private void OnGUI()
        {
            if (GameManager.instance == null || GameManager.state != GameManager.GameState.Playing || WorldContractService.Contracts.Count == 0 || HideHud()) return;
            ReforgedGuiTheme.Ensure();
            title ??= new GUIStyle(ReforgedGuiTheme.Heading) { fontSize = 17, wordWrap = true, normal = { textColor = new Color(1f, 0.82f, 0.48f, 1f) } };
            body ??= new GUIStyle(ReforgedGuiTheme.Muted) { fontSize = 12, wordWrap = true };
            entry ??= new GUIStyle(ReforgedGuiTheme.Label) { wordWrap = true };
            LocalizationService.ApplyGuiFont(title, body, entry);
            // Obstacles are rebuilt from scratch because the reserved UI can move, appear or hide
            // between frames.
            occupied.Clear();
            ReserveGraphics(PowerupUI.Instance != null ? PowerupUI.Instance.transform : null);
            ReserveGraphics(Hotbar.Instance != null ? Hotbar.Instance.transform : null);
            ReserveGraphics(OtherInput.Instance?.crosshair?.transform);
            ReserveGraphics(BossUI.Instance != null ? BossUI.Instance.layout : null);
            // When all contracts don't fit in the right half of the screen,
            // cycle through them one at a time instead of clipping them.
            Rect safe = Screen.safeArea;
            // Screen.safeArea has its origin at the bottom-left and GUI rects at the top-left, so
            // the top is flipped with Screen.height - yMax and Gap is trimmed from every edge. For
            // example, a 1080-pixel-tall screen with a full safe area gives y = 8 and height 1064.
            safe = new Rect(safe.xMin + Gap, Screen.height - safe.yMax + Gap,
                safe.width - Gap * 2f, safe.height - Gap * 2f);
            // Only the right half of the trimmed area is offered to the panel.
            safe.xMin += safe.width * 0.5f;
            float width = Mathf.Min(330f, safe.width);
            // Bails out when the column leaves no text width after padding or the safe area has no
            // height.
            if (width <= Padding * 2f || safe.height <= 0f) return;
            int visible = WorldContractService.Contracts.Count, first = 0, count = visible;
            string heading = LocalizationService.Ui("ui_world_contracts");
            // The first attempt shows every contract at once.
            float height = Measure(heading, first, count, width);
            if (!TryPlaceHud(safe, occupied, width, height, out Rect panel))
            {
                // The fallback shows one contract at a time and switches every 6 seconds of
                // unscaled time. With 3 contracts at 20 s, 20/6 truncates to 3 and 3 % 3 = 0, so
                // the first is shown with "1/3". If even one entry cannot be placed, nothing is
                // drawn.
                first = (int) (Time.unscaledTime / 6f) % visible; count = 1;
                heading += "  " + (first + 1) + "/" + visible;
                // Remeasured because the heading now carries the counter and only one entry
                // remains.
                height = Measure(heading, first, count, width);
                if (!TryPlaceHud(safe, occupied, width, height, out panel)) return;
            }
            GUI.Box(panel, GUIContent.none, ReforgedGuiTheme.Window);
            // Drawing advances y the same way Measure sums heights: top padding, heading, a gap,
            // then each entry's title line, progress line and gap. The bottom padding is the only
            // space Measure adds that is not drawn.
            float y = panel.y + Padding;
            DrawLine(heading, title, panel, ref y); y += Gap;
            for (int visibleIndex = first; visibleIndex < first + count; visibleIndex++)
            {
                var contract = WorldContractService.Contracts[visibleIndex];
                DrawLine(EntryText(contract), entry, panel, ref y);
                DrawLine(ProgressText(contract), body, panel, ref y);
                y += Gap;
            }
        }

        private static bool Active(GameObject value) { return value != null && value.activeInHierarchy; }
        /// <summary>
        /// Any single condition hides the panel: overlays, stopped time, a dead player, a disabled
        /// main canvas, pause or settings UI, inventory, chat typing, the map, trader or
        /// respawn-totem UI. A missing singleton counts as that UI not being shown.
        /// </summary>
        private static bool HideHud()
        {
            if (ArtifactChoiceOverlay.Visible || RainbowPriceOverlay.Visible || Time.timeScale <= 0f) return true;
            if (PlayerMovement.Instance != null && PlayerMovement.Instance.dead) return true;
            if (UiController.Instance != null && UiController.Instance.canvas != null && !UiController.Instance.canvas.isActiveAndEnabled) return true;
            var input = OtherInput.Instance;
            if (input != null && (input.paused || Active(input.pauseUi) || Active(input.settingsUi))) return true;
            if (InventoryUI.Instance != null && Active(InventoryUI.Instance.gameObject)) return true;
            if (ChatBox.Instance != null && ChatBox.Instance.typing) return true;
            if (Map.Instance != null && Map.Instance.active) return true;
            if (TraderUI.Instance != null && Active(TraderUI.Instance.root)) return true;
            return RespawnTotemUI.Instance != null && Active(RespawnTotemUI.Instance.root);
        }
        private static string EntryText(WorldContract contract)
        {
            // The localized title followed by the reward in brackets.
            return WorldContractService.GetLocalizedTitle(contract) + "  [" + contract.Reward + "]";
        }
        private static string ProgressText(WorldContract contract)
        {
            if (!contract.Completed)
            {
                // Coal-and-iron contracts track two counters against the same Target, shown side
                // by side. Every other kind shows Progress/Target.
                if (contract.Kind == WorldContractKind.GatherCoalIron)
                    return LocalizationService.Ui("ui_coal") + " " + contract.Progress + "/" + contract.Target + " · "
                        + LocalizationService.Ui("ui_iron") + " " + contract.SecondaryProgress + "/" + contract.Target;
                return contract.Progress + "/" + contract.Target;
            }
            // Completed contracts show the localized completion text instead of numbers.
            return LocalizationService.Ui("ui_complete");
        }
        private float Measure(string heading, int first, int count, float width)
        {
            // Starts with top and bottom padding plus the wrapped heading and its gap, then adds
            // each entry's title height, progress height and gap, all wrapped at the text width
            // inside the padding.
            float textWidth = width - Padding * 2f, height = Padding * 2f + title.CalcHeight(new GUIContent(heading), textWidth) + Gap;
            for (int index = first; index < first + count; index++)
            {
                var contract = WorldContractService.Contracts[index];
                height += entry.CalcHeight(new GUIContent(EntryText(contract)), textWidth)
                    + body.CalcHeight(new GUIContent(ProgressText(contract)), textWidth) + Gap;
            }
            // Rounded up to whole pixels so fractional text heights do not leave the box slightly
            // short.
            return Mathf.Ceil(height);
        }
        private static void DrawLine(string text, GUIStyle style, Rect panel, ref float y)
        {
            // Advances y by the wrapped height, so the next line starts directly below this one.
            float width = panel.width - Padding * 2f;
            float height = style.CalcHeight(new GUIContent(text), width);
            GUI.Label(new Rect(panel.x + Padding, y, width, height), text, style);
            y += height;
        }

        private void ReserveGraphics(Transform root)
        {
            // A hidden root contributes nothing. Only active children are collected, and each must
            // also be enabled and sit on an enabled canvas.
            if (root == null || !root.gameObject.activeInHierarchy) return;
            graphics.Clear(); root.GetComponentsInChildren(false, graphics);
            foreach (var graphic in graphics)
            {
                var canvas = graphic.canvas;
                if (!graphic.isActiveAndEnabled || canvas == null || !canvas.isActiveAndEnabled) continue;
                // Overlay canvases map world corners straight to screen pixels with a null camera;
                // other render modes need the canvas camera.
                var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                graphic.rectTransform.GetWorldCorners(corners);
                Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity), max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                foreach (var world in corners)
                {
                    var point = RectTransformUtility.WorldToScreenPoint(camera, world);
                    // Flipped into GUI coordinates to match the safe rect built in OnGUI.
                    point.y = Screen.height - point.y;
                    min = Vector2.Min(min, point); max = Vector2.Max(max, point);
                }
                // Zero-area bounds are skipped. The rest grow by 8 px on every side so the panel
                // keeps a margin from the UI.
                if (max.x > min.x && max.y > min.y)
                    occupied.Add(Rect.MinMaxRect(min.x - 8f, min.y - 8f, max.x + 8f, max.y + 8f));
            }
        }

        internal static bool TryPlaceHud(Rect safe, IReadOnlyList<Rect> obstacles,
            float width, float height, out Rect panel)
        {
            panel = default;
            // Any non-finite input, a missing obstacle list, a non-positive size, or a panel
            // larger than the safe area fails at once, with panel left at default.
            if (obstacles == null || !Finite(safe.x) || !Finite(safe.y) || !Finite(safe.width) || !Finite(safe.height) ||
                !Finite(width) || !Finite(height) || width <= 0f || height <= 0f || width > safe.width || height > safe.height) return false;
            // Candidate -1 puts the panel flush with the safe area's right edge; each later
            // candidate puts it flush against one obstacle's left edge. Positions that stick out
            // horizontally are skipped.
            for (int candidate = -1; candidate < obstacles.Count; candidate++)
            {
                float x = candidate < 0 ? safe.xMax - width : obstacles[candidate].xMin - width;
                if (x < safe.xMin || x + width > safe.xMax) continue;
                // Each candidate starts at the top of the safe area and only moves down.
                panel = new Rect(x, safe.yMin, width, height);
                // Each pass moves the panel below the lowest-reaching obstacle it overlaps.
                // Rect.Overlaps ignores shared edges, so sitting exactly at an obstacle's yMax
                // clears it. After obstacles.Count + 1 passes, or once pushed past the bottom, the
                // candidate is dropped for the next one.
                for (int pass = 0; pass <= obstacles.Count; pass++)
                {
                    float pushed = panel.y;
                    foreach (var obstacle in obstacles)
                        if (panel.Overlaps(obstacle)) pushed = Mathf.Max(pushed, obstacle.yMax);
                    // No overlap after a pass means the spot is free.
                    if (pushed == panel.y) return true;
                    panel.y = pushed;
                    if (panel.yMax > safe.yMax) break;
                }
            }
            // Reset so a failed call never returns a partially pushed candidate.
            panel = default;
            return false;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        internal static bool AuditLayout(out string details)
        {
            int checks = 0;
            Vector2[] screens = { new Vector2(320, 240), new Vector2(640, 480), new Vector2(800, 600),
                new Vector2(1280, 720), new Vector2(1920, 1080), new Vector2(3440, 1440) };
            foreach (var size in screens)
            {
                // Each size gets a safe area in its right half with 8 px margins and a 64 px band
                // along its top. An 80 px panel must land below the band, inside the area, with no
                // overlap.
                var safe = new Rect(size.x * 0.5f, 8f, size.x * 0.5f - 8f, size.y - 16f);
                float width = Mathf.Min(330f, safe.width);
                var occupied = new[] { new Rect(safe.xMin, safe.yMin, safe.width, 64f) };
                if (!TryPlaceHud(safe, occupied, width, 80f, out Rect panel) || panel.y < occupied[0].yMax || panel.xMin < safe.xMin ||
                    panel.xMax > safe.xMax || panel.yMax > safe.yMax || panel.Overlaps(occupied[0]))
                {
                    details = "Failed artifact separation at " + size;
                    return false;
                }
                checks++;
            }
            var narrow = new Rect(0f, 0f, 500f, 300f);
            var blocked = new[] { new Rect(350f, 0f, 150f, 300f) };
            // A 150 px block covers the right of a 500x300 area. At x = 300 the panel overlaps it
            // and is pushed to y = 300, past the bottom. The next candidate, x = 350 - 200 = 150,
            // fits and ends exactly at 350.
            bool ok = TryPlaceHud(narrow, blocked, 200f, 180f, out Rect constrained) && constrained.xMax <= 350f;
            // These must all fail: a fully blocked area, a panel one pixel taller than the area,
            // zero width and NaN width.
            ok &= !TryPlaceHud(narrow, new[] { narrow }, 200f, 80f, out _) &&
                !TryPlaceHud(narrow, new Rect[0], 200f, 301f, out _) && !TryPlaceHud(narrow, new Rect[0], 0f, 80f, out _) &&
                !TryPlaceHud(narrow, new Rect[0], float.NaN, 80f, out _);
            // Six screen sizes plus five constrained cases gives 11 on success.
            details = ok ? checks + 5 + " layout checks passed (small/wide viewports, occupied space, invalid sizes)"
                : "Failed constrained-space layout checks";
            return ok;
        }
    }

    [HarmonyPatch(typeof(LocalClient), nameof(LocalClient.InitializeClientData))]
    internal static class WorldContractPacketRegistrationPatch
    {
        /// <summary>
        /// Incoming packets with this id are dispatched to WorldContractService.ReceiveProgress.
        /// </summary>
        private const int ContractProgressPacket = 273;

        /// <summary>
        /// Runs after InitializeClientData has set up the handler table, so the entry is added
        /// after that setup. Nothing is registered when the table is null.
        /// </summary>
        private static void Postfix()
        {
            if (LocalClient.packetHandlers != null)
                LocalClient.packetHandlers[ContractProgressPacket] =
                    WorldContractService.ReceiveProgress;
        }
    }

    [HarmonyPatch(typeof(HitableMob), "OnKill")]
    internal static class WorldContractKillPatch
    {
        /// <summary>
        /// A prefix, so the kill is recorded before OnKill's own code runs on the mob.
        /// </summary>
        private static void Prefix(HitableMob __instance) { WorldContractService.RecordKill(__instance); }
    }

    [HarmonyPatch(typeof(ShrineInteractable), nameof(ShrineInteractable.RemoveObject))]
    internal static class WorldContractTotemPatch
    {
        private static void Prefix(ShrineInteractable __instance)
        {
            // Only started shrines count. The epic flag comes from an EpicTotemController on the
            // same object, and the instance id identifies the shrine.
            if (__instance == null || !__instance.started) return;
            WorldContractService.RecordTotem(__instance.GetComponent<EpicTotemController>() != null,
                __instance.GetInstanceID());
        }
    }

    internal static class WorldExpansionRestoreAudit
    {
        /// <summary>
        /// The loaded snapshot. Null means no restore fixture is in use, which makes Verify a no-op
        /// and lets PopulateTestScene seed the scene.
        /// </summary>
        internal static RunSaveData Expected { get; private set; }

        internal static void Prepare()
        {
            // Does nothing unless both audit modes are on.
            if (!WorldExpansionVisualAudit.Enabled || !CaveAuditMode.Enabled) return;
            string argument = System.Environment.GetCommandLineArgs().FirstOrDefault(
                value => value.StartsWith("-mr-world-restore-fixture=", System.StringComparison.Ordinal));
            // Without a fixture, an optional generation-settings argument is decoded and published
            // to the current lobby. A value that fails to decode throws instead of falling back.
            if (argument == null)
            {
                string generationArgument = System.Environment.GetCommandLineArgs().FirstOrDefault(
                    value => value.StartsWith("-mr-world-generation=", System.StringComparison.Ordinal));
                if (generationArgument != null)
                {
                    if (!WorldGenerationSettings.TryDecode(generationArgument.Substring(generationArgument.IndexOf('=') + 1).Trim('"'), out WorldGenerationSettings generation))
                        throw new System.IO.InvalidDataException("Invalid native audit generation settings.");
                    WorldGenerationRuntime.SetPending(generation);
                    WorldGenerationRuntime.Publish(SteamManager.Instance.currentLobby);
                }
                return;
            }
            // Quotes are trimmed and the path made absolute, so ".." segments are resolved before
            // the prefix comparison.
            string path = System.IO.Path.GetFullPath(argument.Substring(argument.IndexOf('=') + 1).Trim('"'));
            // root is four directories above the plugin assembly's folder. The fixture must lie
            // under it and carry the expected file name, or loading throws.
            string root = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "..", "..", "..", ".."));
            string expectedRoot = root + System.IO.Path.DirectorySeparatorChar;
            if (!path.StartsWith(expectedRoot, System.StringComparison.OrdinalIgnoreCase) ||
                !path.EndsWith("native-scene-roundtrip.mucksave", System.StringComparison.Ordinal))
                throw new System.IO.InvalidDataException("Restore audit may only read its isolated test-artifact snapshot.");
            // The fixture is gzip-compressed XML for RunSaveData.
            using (var file = System.IO.File.OpenRead(path))
                using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress))
                    Expected = (RunSaveData) new System.Xml.Serialization.XmlSerializer(typeof(RunSaveData)).Deserialize(gzip);
            // Normalized through RunSaveService's private method before use. It then becomes the
            // pending save, the existing removed-resource set is refilled in place with the
            // snapshot ids, and the generation and modifiers are queued, so the normal restore
            // path runs from this data.
            Expected = (RunSaveData) AccessTools.Method(typeof(RunSaveService), "Normalize").Invoke(null, new object[] { Expected });
            typeof(RunSaveService).GetProperty("Pending", BindingFlags.Static | BindingFlags.NonPublic).GetSetMethod(true).Invoke(null, new object[] { Expected });
            var removed = (HashSet<int>) AccessTools.Field(typeof(RunSaveService), "RemovedResources").GetValue(null);
            removed.Clear(); removed.UnionWith(Expected.RemovedResourceIds);
            WorldGenerationRuntime.SetPending(Expected.Generation);
            WorldModifierState.SetPending(Expected.Modifiers);
        }

        internal static void PopulateTestScene()
        {
            // Seeds only when no snapshot was loaded, i.e. in the run that produces the save.
            if (Expected != null || !WorldExpansionVisualAudit.Enabled || !CaveAuditMode.Enabled) return;
            // A repeatable pick: the lowest-id stackable item that holds at least 7. First throws
            // if none exists.
            InventoryItem source = ItemManager.Instance.allItems.Values
                .Where(item => item != null && item.stackable && item.max >= 7)
                .OrderBy(item => item.id).First();
            // Generator version 2 and up uses the first biome mineral ore instead and throws if it
            // is missing.
            if (WorldGenerationRuntime.Active.GeneratorVersion >= 2)
                source = BiomeMinerals.Definitions[0].Ore ?? throw new System.IO.InvalidDataException("Mineral save probe catalog missing.");
            // A separate instance per stack, so the inventory cell and the chest cell never share
            // one item object.
            var stack = ScriptableObject.CreateInstance<InventoryItem>();
            stack.Copy(source, 7); InventoryUI.Instance.allCells[0].currentItem = stack;
            if (!BiomeExpansion.Built) return;
            // Exercise container persistence without depending
            // on where the player happened to walk in the local biome.
            var generated = ChestManager.Instance.chests
                .Where(pair => BiomeExpansion.OwnsObject(pair.Key) && pair.Value != null && pair.Value.cells != null && pair.Value.cells.Length > 0)
                .OrderBy(pair => pair.Key).ToArray();
            // Ordered by key, so the same two containers are picked each run. The first gets a
            // stack in cell 0 and the second is removed, giving Verify both a changed and a
            // destroyed container.
            if (generated.Length < 2) throw new System.IO.InvalidDataException("Audit needs two generated biome containers.");
            var copy = ScriptableObject.CreateInstance<InventoryItem>();
            copy.Copy(source, 7);
            generated[0].Value.cells[0] = copy;
            ChestManager.Instance.RemoveChest(generated[1].Key);
        }

        internal static bool Verify(System.Text.StringBuilder report)
        {
            // With no snapshot there is nothing to compare, and it counts as a pass.
            if (Expected == null) return true;
            try
            {
                if (RunSaveService.RestoreBlocked)
                    throw new System.IO.InvalidDataException("Production restore did not finish successfully.");
                // Captured through RunSaveService's private method, in the same shape as the
                // snapshot.
                var actual = (RunSaveData) AccessTools.Method(typeof(RunSaveService), "Capture").Invoke(null, null);
                if (actual.GenerationLayoutSignature != Expected.GenerationLayoutSignature ||
                    actual.GenerationSignature != Expected.GenerationSignature || actual.MapSize != Expected.MapSize)
                    throw new System.IO.InvalidDataException("Regenerated world identity changed on reload.");
                if (actual.Player.Inventory.Count != Expected.Player.Inventory.Count)
                    throw new System.IO.InvalidDataException("Player inventory slot count changed on reload.");
                foreach (var item in Expected.Player.Inventory)
                {
                    // Cells are matched by index, not list order; name, amount and fuel uses must
                    // all agree.
                    var restored = actual.Player.Inventory.FirstOrDefault(value => value.Cell == item.Cell);
                    if (restored == null || restored.ItemName != item.ItemName || restored.Amount != item.Amount || restored.FuelUses != item.FuelUses)
                        throw new System.IO.InvalidDataException("Player inventory did not restore at cell " + item.Cell);
                }
                // Position is allowed to drift by up to 0.5 units.
                if (Vector3.Distance(actual.Player.Position.ToVector3(), Expected.Player.Position.ToVector3()) > 0.5f)
                    throw new System.IO.InvalidDataException("Player position did not restore.");
                foreach (var container in Expected.Containers)
                {
                    // Only snapshot containers are checked, and extra captured containers are
                    // ignored. Every expected item must appear at its cell with equal fields.
                    var restored = actual.Containers.FirstOrDefault(value => value.ObjectId == container.ObjectId);
                    if (restored == null || restored.Capacity != container.Capacity || restored.Items.Count != container.Items.Count)
                        throw new System.IO.InvalidDataException("Generated container changed on reload: " + container.ObjectId);
                    foreach (var item in container.Items)
                        if (!restored.Items.Any(value => value.Cell == item.Cell && value.ItemName == item.ItemName &&
                            value.Amount == item.Amount && value.FuelUses == item.FuelUses))
                            throw new System.IO.InvalidDataException("Generated container contents changed on reload: " + container.ObjectId);
                }
                // Each removed id must be recorded again and be absent from both the resource and
                // chest registries.
                foreach (int id in Expected.RemovedResourceIds)
                    if (!actual.RemovedResourceIds.Contains(id) ||
                        ResourceManager.Instance.list.ContainsKey(id) || ChestManager.Instance.chests.ContainsKey(id))
                        throw new System.IO.InvalidDataException("Destroyed audit-scene object respawned: " + id);
                report.AppendLine("NATIVE RESTART RESTORE PASS: production restore in a new process; player position/inventory, generated container contents, destroyed-container state and world identity matched.");
                return true;
            }
            catch (System.Exception exception)
            {
                // Any failure, including exceptions from reflection or missing data, is written to
                // the report and returns false instead of propagating.
                report.AppendLine("NATIVE RESTART RESTORE FAILURE: " + exception);
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(SteamLobby), "StartGame")]
    internal static class WorldExpansionRestoreAuditStartPatch
    {
        /// <summary>
        /// Priority 800 runs this prefix ahead of lower-priority StartGame prefixes, so the pending
        /// save and generation are set before the game starts.
        /// </summary>
        [HarmonyPriority(800)]
        private static void Prefix() { WorldExpansionRestoreAudit.Prepare(); }
    }
}
