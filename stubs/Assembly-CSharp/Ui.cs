// Stand-in for the Muck game: menus, HUD labels, chat, pings, settings, key bindings and achievements.
using TMPro;
using UnityEngine;

public class ChatBox : MonoBehaviour
{
    public static ChatBox Instance;
    public bool typing;
    public TMP_Text messages;
    public TMP_InputField inputField;
    int maxMsgLength = 120, maxChars = 800;

    void Awake() { Instance = this; }
    public void UserInput() { }
    void ClearMessage() { if (inputField != null) inputField.text = ""; }
    void HideChat() { typing = false; }
    public void SendMessage(string message)
    {
        if (message.Length > maxMsgLength) message = message.Substring(0, maxMsgLength);
        typing = false;
        ClearMessage();
        AppendMessage(LocalClient.instance != null ? LocalClient.instance.myId : 0, message, "");
    }
    public void AppendMessage(int fromUser, string message, string fromUsername)
    {
        if (messages == null) return;
        string text = messages.text + (fromUsername.Length > 0 ? fromUsername + ": " : "") + message + "\n";
        messages.text = text.Length > maxChars ? text.Substring(text.Length - maxChars) : text;
    }
}

public class MenuUI : MonoBehaviour
{
    public GameObject mainUi;
    public TMP_Text version;
    public void Start() { }
}

public class Settings : MonoBehaviour
{
    public void Start() { }
}

public class CurrentSettings : MonoBehaviour
{
    public static bool grass = true, invertedHor, invertedVer;
    public void UpdateFullscreen() { }
    public void UpdateFullscreenMode() { }
    public void UpdateResolution() { }
    public void UpdateVolume() { }
}

public class UiController : MonoBehaviour
{
    public static UiController Instance;
    public Canvas canvas;
    void Awake() { Instance = this; }
}

public class MusicController : MonoBehaviour
{
    public enum SongType { Day, Night }
    public static MusicController Instance;
    void Awake() { Instance = this; }
    public void PlaySong(SongType song, bool force) { }
}

public class LoadingScreen : MonoBehaviour
{
    public TMP_Text text;
    public void SetText(string s) { }
}

public class PlayerLoading : MonoBehaviour
{
    public TMP_Text status;
    public new TMP_Text name;
    public void SetStatus(string s) { }
    public void ChangeStatus(string s) { }
}

public class GameoverUI : MonoBehaviour
{
    public TMP_Text header, nameText;
    public void HeaderText() { }
}

public class StatusMessage : MonoBehaviour
{
    public static StatusMessage Instance;
    public GameObject status;
    public TMP_Text statusText;
    void Awake() { Instance = this; }
    public void DisplayMessage(string message) { if (status != null) status.SetActive(true); }
}

public class KeyListener : MonoBehaviour
{
    public TMP_Text alertText;
    public void ListenForKey(string actionName) { }
}

public class DayUi : MonoBehaviour
{
    public TMP_Text dayText;
    public void SetDay(int day) { }
}

public class BossUI : MonoBehaviour
{
    public static BossUI Instance;
    public Transform layout;
    public TMP_Text bossName;
    void Awake() { Instance = this; }
    public void SetBoss(Mob mob) { }
}

public class RespawnTotemUI : MonoBehaviour
{
    public static RespawnTotemUI Instance;
    public GameObject root;
    void Awake() { Instance = this; }
}

public class ExtraUI : MonoBehaviour
{
    public Transform playerStatusParent;
}

public class RespawnPrefab : MonoBehaviour { }

public class CooldownBar : MonoBehaviour
{
    public static CooldownBar Instance;
    void Awake() { Instance = this; }
    public void ResetCooldownTime(float time, bool instant) { }
}

public class PlayerPing : MonoBehaviour
{
    public void SetPing(string name, string pingedName) { }
    public void HidePing() { Destroy(gameObject); }
}

public class PingController : MonoBehaviour
{
    public GameObject pingPrefab;
    public void MakePing(Vector3 pos, string name, string pingedName)
    {
        GameObject go = Instantiate(pingPrefab, pos, Quaternion.identity);
        go.GetComponent<PlayerPing>()?.SetPing(name, pingedName);
    }
}

public class GravePing : MonoBehaviour
{
    public TMP_Text pingText;
    public void Update() { }
}

public class GraveInteract : MonoBehaviour
{
    public float timeLeft;
    public void SetTime(int time) { timeLeft = time; }
}

public class SaveManager : MonoBehaviour
{
    public void Save() { }
}

public class AchievementManager : MonoBehaviour
{
    public static AchievementManager Instance;
    void Awake() { Instance = this; }
    public bool CanUseAchievements() => SteamManager.Instance != null && SteamManager.Instance.ConnectedToSteam();
    public void GameStarted() { }
    public void BuildItem(int itemId) { }
    public void CheckGameOverAchievements(int winState) { }
}

public class InputManager : MonoBehaviour
{
    public static KeyCode forward, backwards, left, right, jump, sprint, interact, inventory, map, leftClick, rightClick;
}
