/*
 * Creates the permanent ring and necklace items, equips them, and keeps them in sync over the
 * network. Install clones a game material and builds the meshes and icons in code. It adds one
 * item per definition to the ItemManager with an anvil recipe, then puts those items into the
 * anvil's crafting tab. A right-click in the inventory sends the item to AccessoryState, which
 * holds one ring name and one necklace name for the local player. AccessoryNetwork copies that
 * state to the server, which locks each slot once it is filled, broadcasts the result, and answers
 * per-player effect queries. Equipped accessories are stored and looked up by name, not by item
 * id, so saved and networked state survives id changes between installs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MuckReforged;

/// <summary>
/// A static definition. Item is null until Install creates that accessory's InventoryItem, and it
/// goes back to null at the start of every reinstall.
/// </summary>
internal sealed class ReplayableAccessory
{
    internal string Name;
    internal AccessorySlot Slot;
    internal AccessoryEffect Effect;
    internal string PrimaryMaterial;
    internal int PrimaryCost;
    internal string SecondaryMaterial;
    internal int SecondaryCost;
    internal float Value;
    internal Color Color;
    internal string EffectText;
    internal InventoryItem Item;
}

internal static class AccessoryRegistry
{
    /// <summary>
    /// Every Unity object this code creates carries this prefix, which lets a later Install find
    /// and remove items left over from an earlier registration.
    /// </summary>
    private const string AssetPrefix = "MuckReplayable_Accessory_";
    private static ItemManager installedManager;
    /// <summary>
    /// Maps the item ids assigned in the latest Install to their definitions. It is empty when no
    /// registration succeeded.
    /// </summary>
    private static readonly Dictionary<int, ReplayableAccessory> ById = new();
    private static Mesh ringMesh, necklaceMesh;

    /// <summary>
    /// What Value means depends on the effect, as each effect text shows: 0.5 is a 50% fraction,
    /// Strength's 1 is one stack, and Defense's 10 is percentage points. The material names must
    /// match existing item names, ignoring case.
    /// </summary>
    private static readonly ReplayableAccessory[] Definitions =
    {
        Necklace("Necklace Of Greed", AccessoryEffect.Fortune, "AncientCore", 1, "Gold bar", 69, .5f,
            new(1f, .72f, .08f), "+50% harvested resources"),
        Necklace("Necklace Of Deflection", AccessoryEffect.Deflection, "AncientCore", 1, "Mithril bar", 69, .5f,
            new(.2f, .72f, .96f), "50% less incoming projectile damage"),
        Ring("Ring Of Power", AccessoryEffect.Strength, "Fireball", 10, "Chunkium bar", 25, 1f,
            new(.96f, .18f, .08f), "+1 effective Massgainer stack"),
        Ring("Ring Of Speed", AccessoryEffect.Swiftness, "Lightningball", 10, "Chunkium bar", 25, .5f,
            new(.9f, .78f, .12f), "+50% movement speed"),
        Ring("Ring Of Haste", AccessoryEffect.Haste, "Wyvern Claws", 1, "Chunkium bar", 25, .5f,
            new(.32f, .84f, .92f), "+50% attack speed; cap 4 attacks/s (5.5 with Juice)"),
        Ring("Ring Of Defense", AccessoryEffect.Defense, "Waterball", 10, "Chunkium bar", 25, 10,
            new(.12f, .42f, .96f), "+10 percentage points of defense")
    };

    /// <summary>
    /// Only definitions whose item was created in the latest Install.
    /// </summary>
    internal static IEnumerable<ReplayableAccessory> All => Definitions.Where(value => value.Item != null);

    internal static void Install(ItemManager manager)
    {
        if (manager?.allItems == null || manager.allScriptableItems == null) return;
        // Skips the work when the same manager still holds every accessory item under its id. If
        // any definition was skipped for missing materials, its Item stays null, this test fails,
        // and the whole install runs again.
        if (installedManager == manager
            && Definitions.All(definition => definition.Item != null
                && manager.allItems.TryGetValue(definition.Item.id, out var installed)
                && ReferenceEquals(installed, definition.Item)))
            return;
        installedManager = manager;
        ById.Clear();
        foreach (var definition in Definitions) definition.Item = null;
        // Drops prefixed items from both the scriptable list and the id dictionary, so
        // reinstalling never leaves duplicate accessories.
        var scriptables = manager.allScriptableItems.Where(item => item != null
            && !(((UnityEngine.Object)item).name ?? string.Empty).StartsWith(AssetPrefix, StringComparison.Ordinal)).ToList();
        foreach (var key in manager.allItems.Where(pair => pair.Value != null
                 && (((UnityEngine.Object)pair.Value).name ?? string.Empty).StartsWith(AssetPrefix, StringComparison.Ordinal))
                 .Select(pair => pair.Key).ToArray()) manager.allItems.Remove(key);

        var anvil = Find(manager, "Anvil");
        // This item's material is cloned and tinted for every accessory. Gold bar is the fallback
        // when Chunkium bar is absent.
        var shared = Find(manager, "Chunkium bar") ?? Find(manager, "Gold bar");
        if (anvil == null || shared?.material == null)
        {
            Plugin.Log.LogWarning("Accessory registration skipped because Anvil or a visual material was unavailable.");
            return;
        }
        // Meshes are built once and reused by later installs.
        ringMesh = ringMesh != null ? ringMesh : CreateTorusMesh();
        necklaceMesh = necklaceMesh != null ? necklaceMesh : CreatePendantMesh();
        // Ids are handed out in a row from this value. If it is 200 and every material is found,
        // the six items get 200 to 205. A skipped definition uses up no id.
        int nextId = ItemCatalogUtilities.NextId(manager);
        foreach (var definition in Definitions)
        {
            var primary = Find(manager, definition.PrimaryMaterial);
            var secondary = Find(manager, definition.SecondaryMaterial);
            if (primary == null || secondary == null)
            {
                Plugin.Log.LogWarning($"Skipped {definition.Name}: {definition.PrimaryMaterial} or {definition.SecondaryMaterial} was unavailable.");
                continue;
            }
            var item = ScriptableObject.CreateInstance<InventoryItem>();
            ((UnityEngine.Object)item).name = AssetPrefix + definition.Name.Replace(" ", string.Empty);
            item.id = nextId++;
            item.name = definition.Name;
            item.description = $"{definition.EffectText}. Right-click in your inventory to equip permanently for this run. Only one {definition.Slot.ToString().ToLowerInvariant()} can be equipped.";
            item.type = InventoryItem.ItemType.Undefined;
            item.tag = InventoryItem.ItemTag.Undefined;
            item.tier = 5;
            item.stackable = false;
            item.max = 1;
            item.amount = 1;
            item.craftable = true;
            item.craftAmount = 1;
            item.unlockWithFirstRequirementOnly = true;
            item.stationRequirement = anvil;
            item.requirements = new[] { Requirement(primary, definition.PrimaryCost), Requirement(secondary, definition.SecondaryCost) };
            item.mesh = definition.Slot == AccessorySlot.Ring ? ringMesh : necklaceMesh;
            // A clone, so tinting never changes the bar item's own material.
            item.material = UnityEngine.Object.Instantiate(shared.material);
            item.material.name = AssetPrefix + definition.Name + " Material";
            // The property checks keep shaders without these properties from failing.
            if (item.material.HasProperty("_Color")) item.material.color = definition.Color;
            if (item.material.HasProperty("_Glossiness")) item.material.SetFloat("_Glossiness", .72f);
            item.sprite = CreateIcon(definition);
            item.rotationOffset = definition.Slot == AccessorySlot.Ring
                ? new(18, 0, -22) : new(8, 0, 0);
            item.positionOffset = new(0, -.08f, .35f);
            item.scale = definition.Slot == AccessorySlot.Ring ? .7f : .62f;
            item.rarity = InventoryItem.ItemRarity.Upgraded;
            item.attackTypes = Array.Empty<MobType.Weakness>();
            // Keeps the created assets alive across scene loads, because the manager keeps
            // referring to them.
            UnityEngine.Object.DontDestroyOnLoad(item);
            UnityEngine.Object.DontDestroyOnLoad(item.material);
            scriptables.Add(item);
            manager.allItems[item.id] = item;
            definition.Item = item;
            ById[item.id] = definition;
        }
        manager.allScriptableItems = scriptables.ToArray();
        // Resources.FindObjectsOfTypeAll also returns inactive crafting UIs, so menus that are not
        // currently open get the recipes too.
        foreach (var crafting in Resources.FindObjectsOfTypeAll<CraftingUI>()) InjectCrafting(crafting);
        Plugin.Log.LogInfo($"Registered {ById.Count} permanent accessories with anvil recipes.");
    }

    internal static bool TryGet(InventoryItem item, out ReplayableAccessory accessory)
        => ById.TryGetValue(item != null ? item.id : -1, out accessory);

    internal static ReplayableAccessory FindDefinition(string name)
    {
        // Matching ignores case after the legacy names are mapped. A null or unknown name returns
        // null, which Equipped and Valid depend on to mean an empty slot.
        name = name switch
        {
            // Names used by older versions.
            "Ruby Ring" => "Ring Of Power",
            "Black Shard Ring" => "Ring Of Haste",
            "Wyvern Ring" => "Ring Of Speed",
            "Dragon Ring" => "Ring Of Defense",
            "Fortune Necklace" => "Necklace Of Greed",
            "Guardian Necklace" => "Necklace Of Deflection",
            _ => name
        };
        return Definitions.FirstOrDefault(value => string.Equals(value.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    internal static void InjectCrafting(CraftingUI crafting)
    {
        // Does nothing before a successful Install, because ById is empty then.
        if (crafting?.tabs == null || ById.Count == 0) return;
        // A UI counts as the anvil if it is the instance OtherInput holds, or if any tab lists the
        // Gold Sword.
        bool anvil = OtherInput.Instance?.anvil == crafting
            || crafting.tabs.Any(tab => (tab?.items ?? Array.Empty<InventoryItem>()).Any(item =>
                item != null && item.name == "Gold Sword"));
        if (!anvil) return;
        // The accessories go into the first tab that holds a weapon, or into tab 0 if none does.
        int tab = Array.FindIndex(crafting.tabs, candidate => (candidate?.items ?? Array.Empty<InventoryItem>())
            .Any(item => item != null && item.type == InventoryItem.ItemType.Weapon));
        if (tab < 0 && crafting.tabs.Length > 0) tab = 0;
        if (tab < 0) return;
        // Existing items stay first, and duplicates by id are dropped keeping the first copy, so
        // calling this repeatedly adds each accessory only once.
        crafting.tabs[tab].items = (crafting.tabs[tab].items ?? Array.Empty<InventoryItem>())
            .Concat(All.Select(value => value.Item)).Where(item => item != null)
            .GroupBy(item => item.id).Select(group => group.First()).ToArray();
    }

    private static ReplayableAccessory Ring(string name, AccessoryEffect effect, string primary,
        int primaryCost, string secondary, int secondaryCost, float value, Color color, string text)
        => new()
        {
            Name = name, Slot = AccessorySlot.Ring, Effect = effect, PrimaryMaterial = primary,
            PrimaryCost = primaryCost, SecondaryMaterial = secondary, SecondaryCost = secondaryCost,
            Value = value, Color = color, EffectText = text
        };

    private static ReplayableAccessory Necklace(string name, AccessoryEffect effect, string primary,
        int primaryCost, string secondary, int secondaryCost, float value, Color color, string text)
        => new()
        {
            Name = name, Slot = AccessorySlot.Necklace, Effect = effect, PrimaryMaterial = primary,
            PrimaryCost = primaryCost, SecondaryMaterial = secondary, SecondaryCost = secondaryCost,
            Value = value, Color = color, EffectText = text
        };

    private static InventoryItem Find(ItemManager manager, string name)
        => manager.allItems.Values.FirstOrDefault(item => item != null
            && string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase));

    private static InventoryItem.CraftRequirement Requirement(InventoryItem item, int amount)
        => new() { item = item, amount = amount };

    /// <summary>
    /// Builds a torus with 24 steps around the ring, radius .42, and 8 steps around the tube,
    /// radius .11. Vertex (i, j) is stored at i*8+j, giving 192 vertices. Each vertex contributes
    /// two triangles that join it to the next ring step and the next tube step, and the modulo
    /// wraps the last step back to the first. That makes 1152 indices.
    /// </summary>
    private static Mesh CreateTorusMesh()
    {
        const int major = 24, minor = 8;
        var vertices = new Vector3[major * minor];
        var normals = new Vector3[vertices.Length];
        var triangles = new int[major * minor * 6];
        for (int i = 0; i < major; i++)
        {
            float mainAngle = i * Mathf.PI * 2 / major;
            var center = new Vector3(Mathf.Cos(mainAngle) * .42f, Mathf.Sin(mainAngle) * .42f, 0);
            for (int j = 0; j < minor; j++)
            {
                float tubeAngle = j * Mathf.PI * 2 / minor;
                // This unit vector points out from the tube's centre line. It is used as the
                // normal and, scaled by the tube radius, as the offset from the centre.
                var normal = new Vector3(Mathf.Cos(mainAngle) * Mathf.Cos(tubeAngle),
                    Mathf.Sin(mainAngle) * Mathf.Cos(tubeAngle), Mathf.Sin(tubeAngle));
                int vertex = i * minor + j;
                normals[vertex] = normal;
                vertices[vertex] = center + normal * .11f;
                int nextMajor = ((i + 1) % major) * minor;
                int nextMinor = (j + 1) % minor;
                int triangle = vertex * 6;
                triangles[triangle] = vertex;
                triangles[triangle + 1] = nextMajor + j;
                triangles[triangle + 2] = nextMajor + nextMinor;
                triangles[triangle + 3] = vertex;
                triangles[triangle + 4] = nextMajor + nextMinor;
                triangles[triangle + 5] = i * minor + nextMinor;
            }
        }
        var mesh = new Mesh { name = "MuckReplayable_Accessory_RingMesh", vertices = vertices,
            normals = normals, triangles = triangles };
        mesh.RecalculateBounds();
        UnityEngine.Object.DontDestroyOnLoad(mesh);
        return mesh;
    }

    /// <summary>
    /// A double pyramid: four rim vertices in the z=0 plane and an apex at z=+.2 and z=-.2, joined
    /// by eight triangles. The vertices are shared, so RecalculateNormals averages them and the
    /// shading comes out smooth.
    /// </summary>
    private static Mesh CreatePendantMesh()
    {
        var vertices = new[] { new Vector3(0, .55f, 0), new Vector3(-.38f, .05f, 0), new Vector3(0, -.55f, 0),
            new Vector3(.38f, .05f, 0), new Vector3(0, .05f, .2f), new Vector3(0, .05f, -.2f) };
        var triangles = new[] { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4, 1, 0, 5, 2, 1, 5, 3, 2, 5, 0, 3, 5 };
        var mesh = new Mesh { name = "MuckReplayable_Accessory_NecklaceMesh", vertices = vertices, triangles = triangles };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        UnityEngine.Object.DontDestroyOnLoad(mesh);
        return mesh;
    }

    /// <summary>
    /// Paints a 96x96 icon on a transparent background. highlight is the accessory colour moved 42%
    /// of the way toward white.
    /// </summary>
    private static Sprite CreateIcon(ReplayableAccessory definition)
    {
        var texture = new Texture2D(96, 96, TextureFormat.RGBA32, false)
        { name = AssetPrefix + definition.Name + " Icon", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = Enumerable.Repeat(new Color(0, 0, 0, 0), 96 * 96).ToArray();
        var highlight = Color.Lerp(definition.Color, Color.white, .42f);
        for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
        {
            // dx and dy are measured from the exact centre between the middle pixels. Unity stores
            // texture row 0 at the bottom, so a positive dy points up.
            float dx = x - 47.5f, dy = y - 47.5f;
            if (definition.Slot == AccessorySlot.Ring)
            {
                float radius = Mathf.Sqrt(dx * dx + dy * dy);
                // A ring band from radius 24 to 34, whose inner 3 pixels use the highlight, with a
                // highlight diamond sitting on top of the band.
                if (radius is >= 24 and <= 34) pixels[y * 96 + x] = radius < 27 ? highlight : definition.Color;
                if (Mathf.Abs(dx) + Mathf.Abs(dy - 30) < 13) pixels[y * 96 + x] = highlight;
            }
            else
            {
                // A vertically stretched oval around a point 8 pixels above the centre, used as
                // the chain. It is drawn only above dy = -17, and a tall diamond 22 pixels below
                // the centre serves as the pendant.
                float band = Mathf.Abs(Mathf.Sqrt(dx * dx + (dy - 8) * (dy - 8) * .72f) - 30);
                if (dy > -17 && band < 2.2f) pixels[y * 96 + x] = highlight;
                if (Mathf.Abs(dx) + Mathf.Abs(dy + 22) * .72f < 18) pixels[y * 96 + x] = definition.Color;
            }
        }
        texture.SetPixels(pixels);
        // No mipmaps. The second argument frees the CPU-side pixel copy, so the texture cannot be
        // read or edited afterwards.
        texture.Apply(false, true);
        UnityEngine.Object.DontDestroyOnLoad(texture);
        // 96 pixels per unit makes the sprite one unit wide, with its pivot at the centre.
        var sprite = Sprite.Create(texture, new Rect(0, 0, 96, 96), new Vector2(.5f, .5f), 96);
        sprite.name = AssetPrefix + definition.Name + " Sprite";
        UnityEngine.Object.DontDestroyOnLoad(sprite);
        return sprite;
    }
}

// A right-click on an accessory in the inventory wears it for the run while its slot is free.
[HarmonyPatch(typeof(InventoryCell), nameof(InventoryCell.OnPointerDown))]
internal static class AccessoryEquipPatch
{
    /// <summary>
    /// Returning false skips the game's own handler. Every other click, cell type or item falls
    /// through to the game. A right-click on an accessory is always consumed, but the item leaves
    /// the cell only if equipping succeeded.
    /// </summary>
    private static bool Prefix(InventoryCell __instance, PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Right || __instance.cellType != InventoryCell.CellType.Inventory
            || !AccessoryRegistry.TryGet(__instance.currentItem, out var accessory)) return true;
        if (AccessoryState.Equip(accessory)) __instance.RemoveItem();
        return false;
    }
}

/// <summary>
/// The local player's equipped accessory names. A null slot is empty.
/// </summary>
internal static class AccessoryState
{
    internal static string Ring { get; private set; }
    internal static string Necklace { get; private set; }

    /// <summary>
    /// Fails without changing anything if the target slot is already filled. On success it
    /// recomputes stats before telling the server.
    /// </summary>
    internal static bool Equip(ReplayableAccessory accessory)
    {
        if (accessory == null) return false;
        if (accessory.Slot == AccessorySlot.Ring)
        {
            if (!string.IsNullOrEmpty(Ring)) return false;
            Ring = accessory.Name;
        }
        else
        {
            if (!string.IsNullOrEmpty(Necklace)) return false;
            Necklace = accessory.Name;
        }
        PlayerStatus.Instance?.UpdateStats();
        AccessoryNetwork.SendLocalState();
        return true;
    }

    internal static bool Has(AccessoryEffect effect) => Equipped().Any(value => value.Effect == effect);

    /// <summary>
    /// With a powerups array, the answer comes from the server's per-player table. Otherwise it
    /// sums the local ring and necklace whose effect matches: wearing Ring Of Defense gives
    /// Value(Defense) = 10, and Value(Fortune) = 0.
    /// </summary>
    internal static float Value(AccessoryEffect effect, int[] playerPowerups = null)
    {
        if (playerPowerups != null) return AccessoryNetwork.ValueForPowerups(effect, playerPowerups);
        return Equipped().Where(value => value.Effect == effect).Sum(value => value.Value);
    }

    internal static void Reset() { Ring = null; Necklace = null; }

    /// <summary>
    /// Names pass through FindDefinition, so legacy names are upgraded. A name that is unknown, or
    /// that belongs to the other slot, leaves that slot empty.
    /// </summary>
    internal static void Import(string ring, string necklace)
    {
        var ringDefinition = AccessoryRegistry.FindDefinition(ring);
        var necklaceDefinition = AccessoryRegistry.FindDefinition(necklace);
        Ring = ringDefinition?.Slot == AccessorySlot.Ring ? ringDefinition.Name : null;
        Necklace = necklaceDefinition?.Slot == AccessorySlot.Necklace ? necklaceDefinition.Name : null;
    }

    private static IEnumerable<ReplayableAccessory> Equipped()
    {
        var ringDefinition = AccessoryRegistry.FindDefinition(Ring);
        var necklaceDefinition = AccessoryRegistry.FindDefinition(Necklace);
        if (ringDefinition != null) yield return ringDefinition;
        if (necklaceDefinition != null) yield return necklaceDefinition;
    }
}

internal static class AccessoryNetwork
{
    internal const int RequestPacketId = 236;
    internal const int SyncPacketId = 237;
    private static readonly Dictionary<int, Equipment> Players = new();
    /// <summary>
    /// The send methods are found by name through reflection. If one is not found, the field is
    /// null and sends are skipped without an error.
    /// </summary>
    private static readonly MethodInfo ClientSendTcp = AccessTools.Method(typeof(ClientSend), "SendTCPData", new[] { typeof(Packet) });
    private static readonly MethodInfo ServerSendAll = AccessTools.Method(typeof(ServerSend), "SendTCPDataToAll", new[] { typeof(Packet) });

    private sealed class Equipment { internal string Ring, Necklace; }

    internal static void Reset() => Players.Clear();
    internal static void Remove(int playerId) => Players.Remove(playerId);

    internal static void SendLocalState()
    {
        if (LocalClient.instance == null || GameManager.instance == null) return;
        int localId = LocalClient.instance.myId;
        // The host owns the server state, so it updates that state directly instead of sending a
        // request packet to itself.
        if (LocalClient.serverOwner)
        {
            SetServer(localId, AccessoryState.Ring, AccessoryState.Necklace);
            return;
        }
        using Packet packet = new(RequestPacketId);
        // Empty strings stand for empty slots. ReceiveRequest reads the two strings back in this
        // same order.
        packet.Write(AccessoryState.Ring ?? string.Empty);
        packet.Write(AccessoryState.Necklace ?? string.Empty);
        ClientSendTcp?.Invoke(null, new object[] { packet });
    }

    internal static void ReceiveRequest(int fromClient, Packet packet)
    {
        // A malformed packet throws while it is read. The exception is logged, and the stored
        // state stays as it was.
        try { SetServer(fromClient, packet.ReadString(), packet.ReadString()); }
        catch (Exception exception) { Plugin.Log.LogWarning($"Rejected accessory state: {exception.Message}"); }
    }

    private static void SetServer(int playerId, string requestedRing, string requestedNecklace)
    {
        // Requests for ids with no connected player are ignored.
        if (Server.clients == null || !Server.clients.TryGetValue(playerId, out var client) || client?.player == null) return;
        Players.TryGetValue(playerId, out var existing);
        string ring = Valid(requestedRing, AccessorySlot.Ring);
        string necklace = Valid(requestedNecklace, AccessorySlot.Necklace);
        // Once set, each player's slot remains locked for the run.
        if (!string.IsNullOrEmpty(existing?.Ring) && existing.Ring != ring) ring = existing.Ring;
        if (!string.IsNullOrEmpty(existing?.Necklace) && existing.Necklace != necklace) necklace = existing.Necklace;
        var state = new Equipment { Ring = ring, Necklace = necklace };
        Players[playerId] = state;
        Broadcast(playerId, state);
    }

    private static string Valid(string name, AccessorySlot slot)
    {
        var definition = AccessoryRegistry.FindDefinition(name);
        // Returns an empty string, not null, for unknown names and for names in the wrong slot.
        return definition?.Slot == slot ? definition.Name : string.Empty;
    }

    private static void Broadcast(int playerId, Equipment state)
    {
        using Packet packet = new(SyncPacketId);
        packet.Write(playerId);
        packet.Write(state.Ring ?? string.Empty);
        packet.Write(state.Necklace ?? string.Empty);
        ServerSendAll?.Invoke(null, new object[] { packet });
        // The server also records the state through Apply. If the player is the host, that updates
        // the host's own AccessoryState.
        Apply(playerId, state.Ring, state.Necklace);
    }

    internal static void ReceiveSync(Packet packet)
    {
        try { Apply(packet.ReadInt(), packet.ReadString(), packet.ReadString()); }
        catch (Exception exception) { Plugin.Log.LogWarning($"Rejected accessory sync: {exception.Message}"); }
    }

    private static void Apply(int playerId, string ring, string necklace)
    {
        // Replaces the stored entry. On clients, this is the only way entries are filled.
        Players[playerId] = new Equipment { Ring = Valid(ring, AccessorySlot.Ring), Necklace = Valid(necklace, AccessorySlot.Necklace) };
        if (LocalClient.instance != null && playerId == LocalClient.instance.myId)
        {
            // The raw names are passed on, and Import validates them again for the local slots.
            AccessoryState.Import(ring, necklace);
            PlayerStatus.Instance?.UpdateStats();
        }
    }

    /// <summary>
    /// Identifies the player by finding the client whose powerups array is this exact reference,
    /// then sums the ring and necklace values for the effect. It returns 0 if no client matches or
    /// no state has been stored.
    /// </summary>
    internal static float ValueForPowerups(AccessoryEffect effect, int[] playerPowerups)
    {
        if (playerPowerups == null || Server.clients == null) return 0;
        foreach (var pair in Server.clients)
        {
            if (pair.Value?.player?.powerups == null || !ReferenceEquals(pair.Value.player.powerups, playerPowerups)
                || !Players.TryGetValue(pair.Key, out var state)) continue;
            var ring = AccessoryRegistry.FindDefinition(state.Ring);
            var necklace = AccessoryRegistry.FindDefinition(state.Necklace);
            float value = ring?.Effect == effect ? ring.Value : 0;
            if (necklace?.Effect == effect) value += necklace.Value;
            return value;
        }
        return 0;
    }

    internal static float ValueForPlayer(AccessoryEffect effect, int playerId)
    {
        // The local player is answered from AccessoryState. For anyone else, only the stored
        // necklace is consulted.
        if (LocalClient.instance != null && playerId == LocalClient.instance.myId) return AccessoryState.Value(effect);
        if (!Players.TryGetValue(playerId, out var state)) return 0;
        var definition = AccessoryRegistry.FindDefinition(state.Necklace);
        return definition?.Effect == effect ? definition.Value : 0;
    }
}
