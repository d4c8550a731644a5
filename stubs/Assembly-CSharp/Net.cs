// Stand-in for the Muck game: server and client state, packet handler tables, and handle/send methods (sending goes nowhere).
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

public class Client
{
    public int id;
    public Player player;
    public Client(int id) { this.id = id; }
}

public class Server
{
    public delegate void PacketHandler(int fromClient, Packet packet);
    public static Dictionary<int, Client> clients = new Dictionary<int, Client>();
    public static Dictionary<int, PacketHandler> PacketHandlers;
    /// <summary>
    /// The server table is left empty in this stub, so incoming packets find no handler, whereas
    /// the game registers its ServerHandle methods here.
    /// </summary>
    public static void InitializeServerPackets() { PacketHandlers = new Dictionary<int, PacketHandler>(); }
}

public class LocalClient : MonoBehaviour
{
    public delegate void PacketHandler(Packet packet);
    public static LocalClient instance;
    public static bool serverOwner;
    public static Dictionary<int, PacketHandler> packetHandlers;
    public int myId;
    public SteamId serverHost;
    void Awake() { instance = this; }
    /// <summary>
    /// Only one handler is registered here, so any other packet id has no client handler, unlike
    /// the game's full table.
    /// </summary>
    public static void InitializeClientData() { packetHandlers = new Dictionary<int, PacketHandler> { [58] = ClientHandle.ReceiveStats }; }
    public void Disconnect() { serverOwner = false; }
}

public class ServerHandle
{
    public static void DisconnectPlayer(int fromClient) { }
    public static void KickPlayer(int client) { }
    public static void Interact(int fromClient, Packet packet) { }
    public static void ItemDropped(int fromClient, Packet packet) { }
    public static void ItemDroppedAtPosition(int fromClient, Packet packet) { }
    public static void ItemInteract(int fromClient, Packet packet)
    {
        int id = packet.ReadInt();
        if (ResourceManager.Instance != null && ResourceManager.Instance.list.TryGetValue(id, out GameObject target) && target != null)
            target.GetComponentInChildren<Interactable>()?.ServerExecute(fromClient);
    }
    public static void ItemPickedUp(int fromClient, Packet packet) { }
    public static void PlayerDamageMob(int fromClient, Packet packet)
    {
        int mobId = packet.ReadInt(), damage = packet.ReadInt(); packet.ReadFloat();
        int hitEffect = packet.ReadInt(); Vector3 pos = packet.ReadVector3(); int weaponHitType = packet.ReadInt();
        if (MobManager.Instance == null || !MobManager.Instance.mobs.TryGetValue(mobId, out Mob mob) || mob == null) return;
        HitableMob hitable = mob.GetComponent<HitableMob>();
        if (hitable == null || hitable.hp <= 0) return;
        int hpLeft = System.Math.Max(0, hitable.hp - damage);
        hitable.Damage(hpLeft, fromClient, hitEffect, pos);
        ServerSend.PlayerHitMob(fromClient, mobId, hpLeft, hitEffect, pos, weaponHitType);
    }
    public static void PlayerFinishedLoading(int fromClient, Packet packet) { }
    public static void PlayerHit(int fromClient, Packet packet) { }
    public static void PlayerHitObject(int fromClient, Packet packet) { }
    public static void ReceiveArmor(int fromClient, Packet packet) { }
    public static void RequestBuild(int fromClient, Packet packet) { }
    public static void RequestChest(int fromClient, Packet packet) { }
    public static void UpdateChest(int fromClient, Packet packet) { }
    public static void WeaponInHand(int fromClient, Packet packet) { }
}

public class ClientHandle
{
    public static void OpenChest(Packet packet) { }
    public static void PickupInteract(Packet packet) { }
    public static void PickupItem(Packet packet) { }
    public static void PlayerHit(Packet packet) { }
    public static void PlayerHitObject(Packet packet) { }
    public static void ReceiveStats(Packet packet)
    {
        var stats = new Dictionary<string, int>[packet.ReadInt()];
        for (int i = 0; i < stats.Length; i++)
        {
            stats[i] = new Dictionary<string, int> { ["Id"] = packet.ReadInt() };
            foreach (string stat in Player.allStats) stats[i][stat] = packet.ReadInt();
        }
        GameManager.instance.stats = stats;
    }
}

public class ServerSend
{
    public static void SendTCPData(int toClient, Packet packet) { }
    public static void SendTCPDataToAll(Packet packet) { }
    public static void SendTCPDataToAll(int exceptClient, Packet packet) { }
    public static void DropItem(int fromClient, int itemId, int amount, int objectID) { }
    public static void DropItemAtPosition(int itemId, int amount, int objectID, Vector3 pos) { }
    public static void DropPowerupAtPosition(int powerupId, int objectID, Vector3 pos) { }
    public static void HitPlayer(int damage, int hurtPlayerId) { }
    public static void Interact(int interactId, int fromClient) { }
    public static void MobAttack(int mobId) { }
    public static void MobMove(int mobId, Vector3 pos) { }
    public static void MobZoneSpawn(int mobId, int mobType) { }
    public static void OpenChest(int fromClient, int chestId, bool use) { }
    public static void PickupInteract(int fromClient, int interactId) { }
    public static void PickupItem(int fromClient, int objectID) { }
    public static void PlayerFinishedLoading(int playerId) { }
    public static void PlayerHitMob(int fromClient, int mobId, int hpLeft, int hitEffect, Vector3 pos, int weaponHitType) { }
    public static void PlayerHitObject(int fromClient, int objectID, int hp, int hitEffect, Vector3 pos, int weaponHitType) { }
    public static void SendArmor(int fromClient, int armorSlot, int itemId) { }
    public static void SendBuild(int fromClient, int itemId, int newObjectId, Vector3 pos, int yRotation) { }
    public static void SendChatMessage(int fromClient, string username, string message) { }
    public static void ShrineStart(int[] mobIds, int shrineId) { }
    public static void StartGame(int playerLobbyId, GameSettings settings) { }
    public static void UpdateChest(int fromClient, int chestId, int cellId, int itemId, int amount) { }
}

public class ClientSend
{
    public static void SendTCPData(Packet packet) { }
    public static void ChestUpdate(int chestId, int cellId, int itemId, int amount) { }
    public static void DropItem(int itemId, int amount) { }
    public static void PickupInteract(int interactId) { }
    public static void PlayerDisconnect() { }
    public static void PlayerHit(int damage, int hurtPlayer) { }
    public static void RequestChest(int chestId, bool use) { }
}

public class NetworkController : MonoBehaviour
{
    public enum NetworkType { clientHost }
    public static NetworkController Instance;
    public static int maxPlayers = 10;
    public NetworkType networkType;
    public int nPlayers;
    public void Awake() { Instance = this; }
}

public class ThreadManagerServer : MonoBehaviour
{
    public static void UpdateMain() { }
}

public class ThreadManagerClient : MonoBehaviour
{
    public static void UpdateMain() { }
}

public class NetStatus
{
    /// <summary>
    /// Always returns 0 in this stub, while the game reports a measured ping.
    /// </summary>
    public static int GetPing() => 0;
}
