/*
 * Registers iron, mithril and adamantite storage chests cloned from the vanilla chest, and makes
 * their chests hold 42, 63 or 84 cells shown 21 at a time through a pager on the chest UI. Install
 * builds each item, tints a generated texture, sizes the prefab's Chest arrays and tags it with a
 * TieredStorageIdentity. That marker is what IsTiered checks, and EnsureCapacity uses it from
 * Awake and the Harmony patches to keep the cells and locked arrays at least that long. The
 * CopyChest patch binds a TieredStoragePager that maps visible slots to real cell indices for the
 * current page. Vanilla chest update sending and server handling are suppressed for tiered chests,
 * and their cell clicks go to TieredStorageTransactions instead.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MuckReforged
{
    // Iron, mithril, and adamantite storage chests. Metal bars are mandatory
    // tier gates; each chest type has a larger inventory split into pages.
    internal static class TieredStorage
    {
        /// <summary>
        /// Slots visible at once; tier index 0..2 gives capacities of (tier + 2) * 21, so 42, 63
        /// and 84 cells, or 2, 3 and 4 pages.
        /// </summary>
        internal const int PageSize = 21;
        /// <summary>
        /// Indexed by tier in bar order (iron, mithril, adamantite); Install fills every slot,
        /// either with a new item or one already found in the catalog.
        /// </summary>
        internal static readonly InventoryItem[] Items = new InventoryItem[3];
        internal static bool TransactionPending => TieredStorageTransactions.HasPendingTransfers;
        internal static bool CheckpointFrozen { get; set; }

        /// <summary>
        /// Ceiling division without floats: 42 gives 1 + 41 / 21 = 2 pages, 43 gives 3, and zero or
        /// negative capacity gives 0.
        /// </summary>
        internal static int PageCount(int capacity) =>
            capacity <= 0 ? 0 : 1 + (capacity - 1) / PageSize;

        /// <summary>
        /// Returns -1 for any page or slot outside range, including slots past the end of a partly
        /// filled last page: with capacity 45 (3 pages), page 2 slot 5 gives 47, which is at least
        /// 45, so -1; with capacity 63 it gives 47.
        /// </summary>
        internal static int CellIndex(int page, int local, int capacity)
        {
            if (page < 0 || page >= PageCount(capacity) || local < 0 || local >= PageSize)
                return -1;
            int index = page * PageSize + local;
            return index < capacity ? index : -1;
        }

        internal static void Install(ItemManager manager)
        {
            // A manager without an item table is skipped quietly, but missing templates below
            // throw instead.
            if (manager?.allItems == null)
                return;

            InventoryItem chest = CommunityFurniture.Find(manager, "Chest");
            InventoryItem wood = CommunityFurniture.Find(manager, "Wood");
            InventoryItem workbench = CommunityFurniture.Find(manager, "Workbench");
            InventoryItem[] bars = new[] { "Iron bar", "Mithril bar", "Adamantite bar" }
                .Select(n => CommunityFurniture.Find(manager, n)).ToArray();
            // Every template is checked up front, including the Chest and HitableResource
            // components the clone relies on later, so no tier is half built.
            if (chest?.prefab == null || chest.mesh == null || chest.material == null ||
                wood == null || workbench == null || bars.Any(i => i == null) ||
                chest.prefab.GetComponentInChildren<Chest>(true) == null ||
                chest.prefab.GetComponentInChildren<HitableResource>(true) == null)
            {
                throw new InvalidOperationException(
                    "Tiered storage requires the vanilla Chest, Wood, Workbench and all three metal bars before catalog registration.");
            }

            var tints = new[] {
                new Color(.65f, .59f, .48f),
                new Color(.30f, .65f, .83f),
                new Color(.35f, .72f, .43f)
            };
            var names = new[] { "Iron Storage Chest", "Mithril Storage Chest", "Adamantite Storage Chest" };
            for (int tier = 0; tier < 3; tier++)
            {
                // Asset names end in 2, 3 and 4; looking them up by name lets Install run again
                // without duplicating items, reusing the existing one and only making sure the
                // catalog lists it.
                string asset = "MuckReplayable_TieredStorage_" + (tier + 2);
                InventoryItem existing = manager.allItems.Values.FirstOrDefault(i =>
                    i != null && ((UnityEngine.Object)i).name == asset);
                if (existing != null)
                {
                    Items[tier] = existing;
                    ItemCatalogUtilities.EnsureCatalogContains(manager, existing);
                    continue;
                }

                int capacity = (tier + 2) * PageSize;
                var storageItem = CommunityFurniture.NewItem(manager, asset, names[tier], chest, workbench);
                storageItem.type = InventoryItem.ItemType.Placeable;
                storageItem.tier = tier + 2;
                storageItem.description = capacity + " storage slots in " + (tier + 2) + " pages. Use the arrows above the chest inventory.";
                // Costs grow with tier: 20, 30 or 40 wood plus 10, 15 or 20 of the matching bar.
                storageItem.requirements = new[] {
                    new InventoryItem.CraftRequirement { item = wood, amount = 20 + tier * 10 },
                    new InventoryItem.CraftRequirement { item = bars[tier], amount = 10 + tier * 5 }
                };
                storageItem.mesh = chest.mesh;
                var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = asset + "_Texture" };
                texture.filterMode = FilterMode.Point;
                var pixels = new Color[32 * 32];
                // Pixels where x is a multiple of 8 or y a multiple of 16 get 0.55 of the tint,
                // drawing dark lines; others get 0.88 plus 0.02 per step of (13x + 7y) mod 7, e.g.
                // x=1, y=1 gives 20 mod 7 = 6, so 0.88 + 0.12 = 1.0.
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                        pixels[y * 32 + x] = tints[tier] * (x % 8 == 0 || y % 16 == 0 ? .55f : .88f + ((x * 13 + y * 7) % 7) * .02f);
                }
                texture.SetPixels(pixels);
                // No mipmaps, and the texture is marked no longer readable after upload, so
                // SetPixels cannot be called on it again.
                texture.Apply(false, true);
                // Kept alive across scene loads along with the item that uses it.
                Object.DontDestroyOnLoad(texture);
                storageItem.material.mainTexture = texture;
                // Base colour goes to white so the tint comes from the texture alone and is not
                // multiplied twice.
                if (storageItem.material.HasProperty("_Color"))
                    storageItem.material.color = Color.white;
                storageItem.sprite = CommunityFurniture.RenderIcon(storageItem.mesh, storageItem.material);
                storageItem.prefab = CommunityFurniture.CloneTemplate(chest.prefab, asset + "_Prefab");
                // Every material slot of every renderer, inactive ones included, gets the item
                // material so the placed chest matches the icon.
                foreach (var renderer in storageItem.prefab.GetComponentsInChildren<Renderer>(true))
                {
                    var materials = renderer.sharedMaterials;
                    for (int j = 0; j < materials.Length; j++)
                        materials[j] = storageItem.material;
                    renderer.sharedMaterials = materials;
                }
                // The last argument scales with tier: 100, 175, 250.
                CommunityFurniture.ConfigureResource(storageItem.prefab.GetComponentInChildren<HitableResource>(true), storageItem, 100 + tier * 75);
                var prefabChest = storageItem.prefab.GetComponentInChildren<Chest>(true);
                // The identity sits on the same GameObject as the Chest component, which is where
                // IsTiered and EnsureCapacity look for it.
                prefabChest.gameObject.AddComponent<TieredStorageIdentity>().Capacity = capacity;
                // Arrays are sized exactly to capacity; AuditCatalog checks these three lengths
                // against (tier + 2) * 21.
                prefabChest.chestSize = capacity;
                prefabChest.cells = new InventoryItem[capacity];
                prefabChest.locked = new bool[capacity];
                prefabChest.inUse = false;

                ItemCatalogUtilities.Register(manager, storageItem);
                Items[tier] = storageItem;
            }
        }

        internal static void InjectCrafting(CraftingUI crafting)
        {
            CommunityFurniture.Inject(crafting, Items);
        }

        /// <summary>
        /// Only the Chest's own GameObject is searched, not its children or parents.
        /// </summary>
        internal static bool IsTiered(Chest chest) =>
            chest != null && chest.GetComponent<TieredStorageIdentity>() != null;

        internal static void EnsureCapacity(Chest chest)
        {
            var identity = chest != null ? chest.GetComponent<TieredStorageIdentity>() : null;
            // Any capacity other than 42, 63 or 84 leaves the chest untouched.
            if (identity == null || (identity.Capacity != PageSize * 2 &&
                identity.Capacity != PageSize * 3 && identity.Capacity != PageSize * 4))
                return;

            // Never shrink a snapshot.
            int capacity = Math.Max(identity.Capacity, chest.cells?.Length ?? 0);
            // Size follows the larger of the marker and the current array, e.g. marker 42 with 63
            // cells keeps 63 and sets chestSize to 63.
            chest.chestSize = capacity;
            // Array.Resize creates the array when it is null and keeps existing entries when
            // growing.
            if (chest.cells == null || chest.cells.Length < capacity)
                Array.Resize(ref chest.cells, capacity);
            if (chest.locked == null || chest.locked.Length < capacity)
                Array.Resize(ref chest.locked, capacity);
        }

        internal static void Refresh(Chest chest)
        {
            // Only the chest the local player has open is redrawn; updates to other chests are
            // ignored here.
            if (chest == null || OtherInput.Instance?.currentChest != chest) return;
            var ui = OtherInput.Instance.chest as ChestUI;
            if (ui != null)
                ui.GetComponent<TieredStoragePager>()?.Refresh();
        }

        // A storage cell accepts the empty representation (-1, 0) or a known
        // item whose amount fits its stack limit.
        internal static bool ValidStack(int itemId, int amount)
        {
            // An empty cell must carry amount 0; any other amount with id -1 is rejected.
            if (itemId == -1) return amount == 0;
            if (amount <= 0 || ItemManager.Instance?.allItems == null ||
                !ItemManager.Instance.allItems.TryGetValue(itemId, out var item) || item == null)
                return false;
            // Non-stackable items allow 1, and a stackable item with max 0 still allows 1 through
            // the Math.Max floor.
            return amount <= Math.Max(1, item.stackable ? item.max : 1);
        }

        /// <summary>
        /// Ready only if all six furniture and storage items are complete, craftable, have positive
        /// requirements and carry six distinct ids, and each tier prefab's Chest arrays match its
        /// capacity; details lists name=id or "missing" per item.
        /// </summary>
        internal static bool AuditCatalog(out string details)
        {
            var allItems = CommunityFurniture.Items.Concat(Items).ToArray();
            bool ready = allItems.All(i => i != null && i.prefab != null && i.mesh != null && i.sprite != null &&
                i.craftable && i.requirements != null && i.requirements.All(r => r.item != null && r.amount > 0)) &&
                allItems.Where(i => i != null).Select(i => i.id).Distinct().Count() == 6;
            for (int tier = 0; tier < Items.Length; tier++)
            {
                var prefabChest = Items[tier]?.prefab?.GetComponentInChildren<Chest>(true);
                int capacity = (tier + 2) * PageSize;
                ready &= prefabChest != null && prefabChest.chestSize == capacity &&
                    prefabChest.cells?.Length == capacity && prefabChest.locked?.Length == capacity;
            }
            details = string.Join(", ", allItems.Select(i => i != null ? i.name + "=" + i.id : "missing"));
            return ready;
        }

    }

    /// <summary>
    /// Awake resizes each spawned chest's arrays from Capacity before ChestManager or Start see it.
    /// </summary>
    public sealed class TieredStorageIdentity : MonoBehaviour
    {
        public int Capacity;
        private void Awake() { TieredStorage.EnsureCapacity(GetComponent<Chest>()); }
    }

    [HarmonyPatch(typeof(ChestManager), "AddChest")]
    internal static class TieredStorageAddPatch
    {
        /// <summary>
        /// Runs before the manager stores the chest, so anything it reads afterwards already has
        /// full-length arrays.
        /// </summary>
        private static void Prefix(Chest c) { TieredStorage.EnsureCapacity(c); }
    }

    [HarmonyPatch(typeof(Chest), "Start")]
    internal static class TieredStorageStartPatch
    {
        /// <summary>
        /// Runs first and skips vanilla Start for tiered chests entirely; only the private animator
        /// field is filled by reflection. Non-tiered chests run Start unchanged.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Chest __instance)
        {
            if (!TieredStorage.IsTiered(__instance)) return true;
            TieredStorage.EnsureCapacity(__instance);
            AccessTools.Field(typeof(Chest), "animator").SetValue(__instance, __instance.GetComponent<Animator>());
            return false;
        }
    }

    [HarmonyPatch(typeof(ChestUI), "CopyChest")]
    internal static class TieredStorageCopyPatch
    {
        /// <summary>
        /// The pager rewrites cellId on the shared UI cells, so opening an ordinary chest first
        /// restores ids 0..n-1 before vanilla copying runs. Tiered chests skip vanilla copying and
        /// are drawn by the pager.
        /// </summary>
        private static bool Prefix(ChestUI __instance, Chest c)
        {
            var pager = __instance.GetComponent<TieredStoragePager>();
            if (!TieredStorage.IsTiered(c))
            {
                // Ordinary chests retain vanilla cell IDs exclusively.
                pager?.ResetPage();
                for (int i = 0; i < __instance.cells.Length; i++) __instance.cells[i].cellId = i;
                return true;
            }
            if (pager == null) pager = __instance.gameObject.AddComponent<TieredStoragePager>();
            pager.Bind(__instance, c);
            return false;
        }
    }

    public sealed class TieredStoragePager : MonoBehaviour
    {
        private ChestUI ui;
        private Chest chest;
        private int page;
        private GameObject controls;
        private Button previous, next;
        private TMPro.TextMeshProUGUI label;

        internal void Bind(ChestUI view, Chest target)
        {
            ui = view;
            // The page resets only when a different chest is bound; reopening the same chest keeps
            // the page.
            if (chest != target) page = 0;
            chest = target;
            TieredStorage.EnsureCapacity(chest);
            // Controls must be built after ui is set, since MakeText reads fonts from ui.cells.
            CreateControls();
            controls.SetActive(true);
            Refresh();
        }

        internal void ResetPage()
        {
            page = 0; chest = null;
            if (controls != null) controls.SetActive(false);
            if (ui?.cells != null)
                for (int i = 0; i < ui.cells.Length; i++) ui.cells[i].cellId = i;
        }

        /// <summary>
        /// Closing the UI hides the controls and restores vanilla cell ids.
        /// </summary>
        private void OnDisable() { ResetPage(); }

        internal void Refresh()
        {
            if (chest == null || ui?.cells == null) return;
            TieredStorage.EnsureCapacity(chest);
            int pages = TieredStorage.PageCount(chest.cells.Length);
            page = Mathf.Clamp(page, 0, pages - 1);
            for (int i = 0; i < ui.cells.Length; i++)
            {
                var cell = ui.cells[i];
                // Slot i on page p shows real cell p * 21 + i, e.g. page 1 slot 0 shows cell 21.
                int real = TieredStorage.CellIndex(page, i, chest.cells.Length);
                cell.cellId = real;
                cell.cellType = InventoryCell.CellType.Placed;
                // Unallocated slots and locked cells are hidden rather than drawn empty.
                bool allocated = real >= 0, locked = allocated && chest.locked[real];
                cell.gameObject.SetActive(allocated && !locked);
                if (!allocated || locked) continue;
                var contents = chest.cells[real];
                // Instantiate gives the UI cell its own copy, so changes made in the view do not
                // alter the stored item directly.
                cell.currentItem = contents != null ? Object.Instantiate(contents) : null;
                cell.UpdateCell();
            }
            // Page turning is disabled while any cell is locked or a transfer for this chest is
            // pending, so the visible page cannot change under an in-flight transaction.
            bool transactionLocked = chest.locked.Any(value => value) ||
                TieredStorageTransactions.PendingForChest(chest.id);
            previous.interactable = page > 0 && !transactionLocked;
            next.interactable = page + 1 < pages && !transactionLocked;
            label.text = (page + 1) + " / " + pages + "  (" + chest.cells.Length + " slots)";
        }

        private void Turn(int delta)
        {
            // The same guard as the buttons, applied again in case a click arrives before they
            // update.
            if (chest == null || chest.locked.Any(value => value) ||
                TieredStorageTransactions.PendingForChest(chest.id)) return;
            int pages = TieredStorage.PageCount(chest.cells.Length);
            // Clamped, so from the last page of 2 a +1 stays on page 1.
            page = Mathf.Clamp(page + delta, 0, pages - 1);
            // Fades the item tooltip so it does not describe a cell from the previous page.
            ItemInfo.Instance?.Fade(0f, 0.2f);
            Refresh();
        }

        private void CreateControls()
        {
            // Built once per pager and reused across binds.
            if (controls != null) return;
            controls = new GameObject("Tiered Storage Pages", typeof(RectTransform), typeof(LayoutElement));
            controls.transform.SetParent(transform, false);
            controls.GetComponent<LayoutElement>().ignoreLayout = true;
            var rect = (RectTransform)controls.transform;
            // Anchored to the top centre with a bottom pivot, 12 units above, so the bar sits
            // above the panel; buttons are at ±130 with the 170-wide label between them.
            rect.anchorMax = rect.anchorMin = new Vector2(.5f, 1);
            rect.pivot = new Vector2(.5f, 0);
            rect.anchoredPosition = new Vector2(0, 12);
            rect.sizeDelta = new Vector2(360, 32);
            previous = MakeButton("Previous", -130, () => Turn(-1));
            next = MakeButton("Next", 130, () => Turn(1));
            label = MakeText(controls.transform, "Page", 170);
        }

        private Button MakeButton(string text, float x, UnityEngine.Events.UnityAction action)
        {
            var go = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(controls.transform, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMax = rect.anchorMin = new Vector2(.5f, .5f);
            rect.anchoredPosition = new Vector2(x, 0); rect.sizeDelta = new Vector2(90, 32);
            go.GetComponent<Image>().color = new Color(.16f, .12f, .08f, .95f);
            var button = go.GetComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            button.onClick.AddListener(action);
            MakeText(go.transform, text, 90).text = text;
            return button;
        }

        private TMPro.TextMeshProUGUI MakeText(Transform parent, string name, float width)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TMPro.TextMeshProUGUI>();
            // The font comes from the first cell that has an amount text, falling back to the
            // TextMeshPro default asset.
            text.font = ui.cells.FirstOrDefault(c => c?.amount != null)?.amount.font ??
                TMPro.TMP_Settings.defaultFontAsset;
            text.fontSize = 17; text.alignment = TMPro.TextAlignmentOptions.Center; text.color = Color.white;
            text.raycastTarget = false; text.rectTransform.sizeDelta = new Vector2(width, 32);
            return text;
        }
    }

    [HarmonyPatch(typeof(ChestManager), "UpdateChest")]
    internal static class TieredStorageUpdatePatch
    {
        private static bool Prefix(ChestManager __instance, int chestId, int cellId, int itemId, int amount)
        {
            // Updates for an unknown chest id are dropped, and vanilla handling is skipped for
            // those too.
            if (__instance.chests == null || !__instance.chests.TryGetValue(chestId, out var chest))
                return false;
            if (!TieredStorage.IsTiered(chest)) return true;
            TieredStorage.EnsureCapacity(chest);
            // Tiered updates reach vanilla code only with an in-range cell and a stack that
            // ValidStack accepts.
            return cellId >= 0 && cellId < chest.cells.Length && TieredStorage.ValidStack(itemId, amount);
        }

        /// <summary>
        /// Harmony runs postfixes even when the prefix returned false, so an open tiered chest is
        /// redrawn after any update attempt.
        /// </summary>
        private static void Postfix(ChestManager __instance, int chestId)
        {
            if (__instance.chests != null && __instance.chests.TryGetValue(chestId, out var chest) &&
                TieredStorage.IsTiered(chest))
                TieredStorage.Refresh(chest);
        }
    }

    [HarmonyPatch(typeof(ClientSend), "ChestUpdate")]
    internal static class TieredStorageSendPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(int chestId)
        {
            // Returns false only for a known tiered chest, suppressing the vanilla chest update
            // send for it.
            return ChestManager.Instance?.chests == null ||
                !ChestManager.Instance.chests.TryGetValue(chestId, out var chest) ||
                !TieredStorage.IsTiered(chest);
        }

        private static void Postfix(int chestId)
        {
            if (ChestManager.Instance?.chests != null &&
                ChestManager.Instance.chests.TryGetValue(chestId, out var chest) &&
                TieredStorage.IsTiered(chest))
                TieredStorage.Refresh(chest);
        }
    }

    [HarmonyPatch(typeof(InventoryCell), "OnPointerDown")]
    internal static class TieredStorageClickPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InventoryCell __instance, PointerEventData eventData)
        {
            // While local input is pending, every cell press is swallowed, in any inventory, not
            // only chest cells.
            if (TieredStorageTransactions.LocalInputPending)
                return false;
            var chest = OtherInput.Instance?.currentChest;
            // Only placed cells of an open tiered chest go to the transaction path; everything
            // else keeps vanilla behaviour.
            if (__instance.cellType != InventoryCell.CellType.Placed || !TieredStorage.IsTiered(chest))
                return true;
            TieredStorageTransactions.Begin(__instance, eventData);
            return false;
        }
    }

    [HarmonyPatch(typeof(ServerHandle), "UpdateChest")]
    internal static class TieredStorageServerUpdatePatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(int fromClient, Packet packet)
        {
            // Packets too short to hold the leading chest id are dropped, and vanilla handling is
            // skipped for known tiered chests.
            if (packet == null || packet.UnreadLength() < 4) return false;
            int chestId = packet.ReadInt(false);
            return ChestManager.Instance?.chests == null ||
                !ChestManager.Instance.chests.TryGetValue(chestId, out var chest) ||
                !TieredStorage.IsTiered(chest);
        }
    }


    [HarmonyPatch(typeof(ServerHandle), "RequestChest")]
    internal static class TieredStorageExclusiveOpenPatch
    {
        // Malformed requests and requests for a tiered chest already in use
        // by another player are rejected before the server handles them.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(int fromClient, Packet packet)
        {
            // Requires at least five unread bytes before the request is considered.
            if (packet == null || packet.UnreadLength() < 5) return false;
            int chestId = packet.ReadInt(false);
            Chest chest = ChestManager.Instance?.chests != null &&
                ChestManager.Instance.chests.TryGetValue(chestId, out var stored) ? stored : null;
            // Allowed when the chest is unknown, ordinary or not in use; a tiered chest in use
            // passes only if InteractionGuard permits this client.
            return chest == null || !TieredStorage.IsTiered(chest) ||
                !chest.inUse || InteractionGuard.CanUseChest(chestId, fromClient);
        }
    }
}
