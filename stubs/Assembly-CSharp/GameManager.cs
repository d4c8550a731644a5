// Stand-in for the Muck game: the world session (players, state, settings, day) and its settings.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public enum GameState { Loading, Playing }
    public static GameManager instance;
    public static GameState state;
    public static GameSettings gameSettings;
    public static Dictionary<int, PlayerManager> players = new Dictionary<int, PlayerManager>();
    public int currentDay;
    public bool powerupsPickedup, boatLeft, onlyRock;
    public LayerMask whatIsGround;
    public GameObject playerPrefab, localPlayerPrefab, gameoverUi;
    public Dictionary<string, int>[] stats;
    float mapRadius = 1100f;

    public void Awake()
    {
        instance = this;
        state = GameState.Loading;
        players = new Dictionary<int, PlayerManager>();
    }
    public static int GetSeed() => gameSettings?.Seed ?? 0;
    /// <summary>
    /// The routine ends at once and builds no world in this stub, unlike the game's routine, which
    /// generates the map.
    /// </summary>
    public IEnumerator GenerateWorldRoutine() { yield break; }
    public void StartGame() { state = GameState.Playing; }
    public void LeaveGame() { state = GameState.Loading; instance = null; players.Clear(); }
    public void UpdateDay(int day) { currentDay = day; }
    public int GetPlayersAlive()
    {
        int alive = 0;
        foreach (PlayerManager p in players.Values) if (p != null && !p.dead && !p.disconnected) alive++;
        return alive;
    }
    public void SpawnPlayer(int id, string username, Color color, Vector3 position, float orientation)
    {
        var go = new GameObject(username);
        go.transform.position = position;
        var manager = go.AddComponent<PlayerManager>();
        manager.id = id;
        manager.username = username;
        players[id] = manager;
    }
    public void KillPlayer(int id) { if (players.TryGetValue(id, out PlayerManager p) && p != null) p.dead = true; }
    public void RespawnPlayer(int id, Vector3 zero)
    {
        if (!players.TryGetValue(id, out PlayerManager p) || p == null) return;
        p.dead = false;
        p.transform.position = zero;
    }
    public void SpawnGrave(Vector3 gravePosition, int playerId, int graveObjectId)
    {
        if (players.TryGetValue(playerId, out PlayerManager p) && p != null) p.graveId = graveObjectId;
    }
    public int CalculateDamage(float damage, float armor, float sharpness, float hardness)
        => Mathf.Max(1, Mathf.RoundToInt(damage * 100f / (100f + Mathf.Max(0f, armor))));
    public float MobHpMultiplier() => 1f;
    public float MobDamageMultiplier() => 1f;
    public float ChestPriceMultiplier() => 1f;
}

public class GameSettings
{
    public enum Difficulty { Easy, Normal, Gamer }
    public enum GameMode { Survival, HARDCORE, Creative, Classic }
    public enum FriendlyFire { Off, On }
    public enum Multiplayer { Off, On }
    public int Seed;
    public Difficulty difficulty;
    public GameMode gameMode;
    public FriendlyFire friendlyFire;
    public Multiplayer multiplayer;
    public int DayLength() => difficulty == Difficulty.Easy ? 720 : difficulty == Difficulty.Gamer ? 360 : 540;
}
