// Stand-in for the Muck game: Steam sign-in, lobby membership, lobby menus and the Steam packet relay (sends go nowhere).
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager Instance;
    public SteamId PlayerSteamId, lobbyOwnerSteamId;
    public Lobby currentLobby;
    public Friend LobbyPartner;

    void Awake() { Instance = this; SteamClient.Init(1625450); }
    public void Start() { if (SteamClient.IsValid) PlayerSteamId = SteamClient.SteamId; }
    public void Update() { }
    public bool ConnectedToSteam() => SteamClient.IsValid;
    public void TryToReconnectToSteam() => Start();
    public async Task<bool> CreateLobby()
    {
        Lobby? lobby = await SteamMatchmaking.CreateLobbyAsync(SteamLobby.lobbySize);
        if (!lobby.HasValue) return false;
        currentLobby = lobby.Value;
        lobbyOwnerSteamId = PlayerSteamId;
        SteamLobby.steamIdToClientId.Clear();
        SteamLobby.steamIdToClientId[PlayerSteamId.Value] = 0;
        LocalClient.serverOwner = true;
        return true;
    }
    public void JoinLobby(Lobby lobby) { currentLobby = lobby; lobbyOwnerSteamId = lobby.Owner.Id; }
    public void leaveLobby() { currentLobby = default; SteamLobby.steamIdToClientId.Clear(); LocalClient.serverOwner = false; }
    public void OpenFriendOverlayForGameInvite() { }
    void AcceptP2P(SteamId opponentId) { }
    public void OnLobbyMemberJoinedCallback(Lobby lobby, Friend friend) { SteamLobby.Instance?.AddPlayerToLobby(friend); }
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public static int lobbySize = 10;
    public static Dictionary<ulong, int> steamIdToClientId = new Dictionary<ulong, int>();

    void Awake() { Instance = this; }
    public int FindAvailableLobbyId()
    {
        for (int id = 0; id < lobbySize; id++) if (!steamIdToClientId.ContainsValue(id)) return id;
        return -1;
    }
    public void AddPlayerToLobby(Friend friend)
    {
        int id = FindAvailableLobbyId();
        if (id >= 0) steamIdToClientId[friend.Id.Value] = id;
    }
    public void RemovePlayerFromLobby(Friend friend) { steamIdToClientId.Remove(friend.Id.Value); }
    public int FindSeed()
    {
        string text = LobbySettings.Instance?.seed?.text ?? "";
        if (int.TryParse(text, out int seed)) return seed;
        if (text.Length == 0) return Random.Range(int.MinValue, int.MaxValue);
        foreach (char c in text) seed = unchecked(seed * 31 + c);
        return seed;
    }
    public void StartGame()
    {
        LobbySettings lobby = LobbySettings.Instance;
        GameManager.gameSettings = new GameSettings
        {
            Seed = FindSeed(),
            difficulty = (GameSettings.Difficulty)(lobby?.difficultySetting?.setting ?? 1),
            friendlyFire = (GameSettings.FriendlyFire)(lobby?.friendlyFireSetting?.setting ?? 0),
            gameMode = (GameSettings.GameMode)(lobby?.gamemodeSetting?.setting ?? 0),
            multiplayer = steamIdToClientId.Count > 1 ? GameSettings.Multiplayer.On : GameSettings.Multiplayer.Off,
        };
        foreach (int id in steamIdToClientId.Values) ServerSend.StartGame(id, GameManager.gameSettings);
    }
}

public class SteamPacketManager : MonoBehaviour
{
    public enum NetworkChannel { ToClient, ToServer }
    public static void SendPacket(SteamId steamId, Packet p, P2PSend p2pSend, NetworkChannel channel) { }
    public void Update() { }
    public static void HandlePacket() { }
}

public class UiSettings : MonoBehaviour
{
    public int setting;
    string[] names = new string[0];
    public void AddSettings(int defaultSetting, string[] enumNames) { names = enumNames; UpdateSetting(defaultSetting); }
    void UpdateSetting(int i) { setting = Mathf.Clamp(i, 0, Mathf.Max(0, names.Length - 1)); }
}

public class LobbySettings : MonoBehaviour
{
    public static LobbySettings Instance;
    public UiSettings difficultySetting, friendlyFireSetting, gamemodeSetting;
    public GameObject startButton;
    public TMP_InputField seed;
    void Awake() { Instance = this; }
    public void Start() { }
}

public class LobbyPlayerName : MonoBehaviour
{
    public SteamId steamId;
}

public class LobbyVisuals : MonoBehaviour
{
    public static LobbyVisuals Instance;
    public GameObject[] lobbyPlayers = new GameObject[0];
    public LobbyPlayerName[] lobbyPlayerNames = new LobbyPlayerName[0];
    public TMP_Text[] playerNames = new TMP_Text[0];
    void Awake() { Instance = this; }
    public void OpenLobby(Lobby lobby) { }
}

public class JoinLobbyBtn : MonoBehaviour
{
    public TMP_InputField inputField;
    public void JoinLobby()
    {
        if (ulong.TryParse(inputField?.text, out ulong id)) SteamManager.Instance?.JoinLobby(new Lobby(id));
    }
}
