/*
 * Exercises the lobby and hub window through xUnit facts that each build a LobbyMenu fixture,
 * advance Unity frames with Host.Frames, and read private ReforgedRuntime state through Harmony's
 * AccessTools reflection. LobbyMenu attaches SteamManager, SteamLobby, LobbyVisuals and
 * LobbySettings to one root, adds three UiSettings rows and a seed field, and records exception
 * logs. Its Dispose leaves any joined lobby and clears the static singletons and owner flag, so
 * the next fact starts fresh. The facts cover lobby listing and filtering, main-menu buttons,
 * hosted lobby keys, password checks and clients mirroring the host's live settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MuckReforged.Tests;

// The lobby menu on the stand-in: Steam manager, lobby, lobby visuals and the host's lobby settings.
sealed class LobbyMenu : IDisposable
{
    internal readonly GameObject Root;
    internal readonly SteamManager Steam;
    internal readonly LobbySettings Settings;
    /// <summary>
    /// Holds the message of each Exception-type log received while the fixture is alive;
    /// AssertNoExceptions requires it to stay empty.
    /// </summary>
    readonly List<string> errors = new();

    internal LobbyMenu()
    {
        // Read only for its side effect, so whatever that access sets up happens before the
        // components below are added.
        _ = Started.Plugin;
        Root = new GameObject("Lobby Test Menu");
        GameManager.instance = null;
        LocalClient.serverOwner = false;
        // Hooked before the components are added so that exceptions raised in their Awake are
        // recorded too.
        Application.logMessageReceived += Record;
        Steam = Root.AddComponent<SteamManager>();
        Root.AddComponent<SteamLobby>();
        Root.AddComponent<LobbyVisuals>();
        Settings = Root.AddComponent<LobbySettings>();
        // The seed object is not parented to Root, which is why Dispose destroys it on its own.
        Settings.seed = new GameObject("Seed").AddComponent<TMP_InputField>();
        Settings.difficultySetting = Setting("Difficulty");
        Settings.friendlyFireSetting = Setting("Friendly fire");
        Settings.gamemodeSetting = Setting("Mode");
        // Each row starts at index 0, and the live-settings string checked below stores these
        // indices.
        Settings.difficultySetting.AddSettings(0, new[] { "Easy", "Normal", "Gamer", "Impossible" });
        Settings.friendlyFireSetting.AddSettings(0, new[] { "Off", "On" });
        Settings.gamemodeSetting.AddSettings(0, new[] { "Survival", "Versus", "Creative" });
        Host.Frames(1);
    }

    /// <summary>
    /// Builds a named UiSettings row under Root with a child Button, whose interactable flag the
    /// client-mirroring fact checks.
    /// </summary>
    UiSettings Setting(string name)
    {
        var setting = new GameObject(name).AddComponent<UiSettings>();
        setting.transform.SetParent(Root.transform);
        new GameObject(name + " button").AddComponent<Button>().transform.SetParent(setting.transform);
        return setting;
    }

    /// <summary>
    /// Calls the private UpdateSetting by reflection; if the name does not match, AccessTools
    /// returns null and Invoke throws.
    /// </summary>
    internal static void Update(UiSettings setting, int value) => AccessTools.Method(typeof(UiSettings), "UpdateSetting").Invoke(setting, new object[] { value });

    /// <summary>
    /// Only LogType.Exception is kept; errors and warnings do not fail a fact.
    /// </summary>
    void Record(string condition, string stackTrace, LogType type) { if (type == LogType.Exception) errors.Add(condition); }

    internal void AssertNoExceptions() => Assert.Empty(errors);

    public void Dispose()
    {
        Application.logMessageReceived -= Record;
        // An Id value of 0 means no lobby is held, so leaveLobby runs only after a fact created or
        // joined one.
        if (Steam.currentLobby.Id.Value != 0) Steam.leaveLobby();
        UnityEngine.Object.DestroyImmediate(Settings.seed.gameObject);
        UnityEngine.Object.DestroyImmediate(Root);
        SteamManager.Instance = null; SteamLobby.Instance = null; LobbyVisuals.Instance = null; LobbySettings.Instance = null;
        GameManager.instance = null;
        LocalClient.serverOwner = false;
    }
}

public class LobbyTests
{
    /// <summary>
    /// Reads a private field by name on the target's runtime type; a wrong name makes AccessTools
    /// return null and the call throw, and a wrong T fails the cast.
    /// </summary>
    static T Field<T>(object target, string name) => (T)AccessTools.Field(target.GetType(), name).GetValue(target);

    [Fact]
    public void HubWindowListsOtherAccountsReforgedPublicAndFriendsLobbiesOpensItsWorldPanelEscapeClosesItAndJoinsAFriend()
    {
        // Lobbies are created under three other signed-in accounts: a public one through
        // LobbyHostingSettings plus a plain public one, a friends-only one through
        // LobbyHostingSettings, and a plain friends-only one.
        using var menu = new LobbyMenu();
        SteamClient.SignIn(76561197960265730UL, "Other");
        Lobby reforged = SteamMatchmaking.CreateLobbyAsync(4).Result.Value, plain = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
        LobbyHostingSettings.Apply(reforged, "Other's World", string.Empty, true);
        plain.SetPublic();
        SteamClient.SignIn(76561197960265731UL, "Friend");
        Lobby friends = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
        LobbyHostingSettings.Apply(friends, "Friend's World", string.Empty, false);
        SteamClient.SignIn(76561197960265732UL, "Plain friend");
        Lobby plainFriends = SteamMatchmaking.CreateLobbyAsync(4).Result.Value;
        plainFriends.SetFriendsOnly();
        // Switches back to the local client before the runtime is used, so every listed lobby
        // belongs to another account.
        SteamClient.Init(1625450);
        var runtime = ReforgedRuntime.Instance;
        runtime.OpenPanel(Panel.Join);
        Host.Frames(2);
        Assert.True(UiInputLock.IsHeld("reforged-runtime"));
        // Panel.Join maps to tab 0 and Panel.Worlds to tab 2; the list keeps the lobby written by
        // Apply and leaves out the plain public one.
        Assert.Equal(0, Field<int>(runtime, "tab"));
        var listed = Field<Lobby[]>(runtime, "lobbies").Select(lobby => lobby.Id.Value);
        Assert.Contains(reforged.Id.Value, listed);
        Assert.DoesNotContain(plain.Id.Value, listed);
        runtime.OpenPanel(Panel.Worlds);
        Host.Frames(2);
        Assert.Equal(2, Field<int>(runtime, "tab"));
        menu.AssertNoExceptions();
        // Escape is held for exactly one frame and then released, which closes the window and
        // frees the reforged-runtime lock.
        Input.SetKey(KeyCode.Escape, true);
        Host.Frames(1);
        Input.SetKey(KeyCode.Escape, false);
        Assert.False(UiInputLock.IsHeld("reforged-runtime"));

        // Tab 1 is opened by number; it lists the friends-only lobby from Apply and omits the
        // plain friends-only one.
        runtime.OpenPanel(1);
        Host.Frames(2);
        listed = Field<Lobby[]>(runtime, "lobbies").Select(lobby => lobby.Id.Value);
        Assert.Contains(friends.Id.Value, listed);
        Assert.DoesNotContain(plainFriends.Id.Value, listed);
        // The join runs within this call, because the lobby has an empty password: currentLobby
        // changes and the lock is released before the next assert.
        AccessTools.Method(typeof(ReforgedRuntime), "RequestJoinLobby").Invoke(runtime, new object[] { friends });
        Assert.Equal(friends.Id.Value, menu.Steam.currentLobby.Id.Value);
        Assert.False(UiInputLock.IsHeld("reforged-runtime"));
        menu.AssertNoExceptions();
    }

    /// <summary>
    /// The label is looked up with includeInactive true, so it is found even on an inactive child.
    /// </summary>
    static Button MenuButton(Transform parent, string name, string label)
    {
        var button = new GameObject(name).AddComponent<Button>();
        button.transform.SetParent(parent);
        new GameObject("Text").AddComponent<TextMeshProUGUI>().transform.SetParent(button.transform);
        button.GetComponentInChildren<TMP_Text>(true).text = label;
        return button;
    }

    [Fact]
    public void MainMenuGainsWorldsJoinAndModListButtonsThatOpenTheirWindows()
    {
        using var lobby = new LobbyMenu();
        // MenuUI needs mainUi, a Buttons container with the named buttons and a version text in
        // place before Start is called by hand.
        var menu = new GameObject("Menu").AddComponent<MenuUI>();
        try
        {
            menu.mainUi = new GameObject("Main UI");
            menu.mainUi.transform.SetParent(menu.transform);
            var buttons = new GameObject("Buttons").transform;
            buttons.SetParent(menu.mainUi.transform);
            var play = MenuButton(buttons, "MultiplayerButton", "Play");
            var achievements = MenuButton(buttons, "AchievementsBtn", "Achievements");
            var join = MenuButton(buttons, "JoinBtn", "Join");
            menu.version = new GameObject("Version").AddComponent<TextMeshProUGUI>();
            menu.version.transform.SetParent(menu.transform);
            menu.Start();
            Assert.Equal("ver_2.0.3", menu.version.text);

            var runtime = ReforgedRuntime.Instance;
            // Play opens the Worlds panel and Join then switches the same window to the Join
            // panel.
            play.onClick.Invoke();
            Assert.True(UiInputLock.IsHeld("reforged-runtime"));
            Assert.Equal(Panel.Worlds, Field<int>(runtime, "tab"));
            join.onClick.Invoke();
            Assert.Equal(Panel.Join, Field<int>(runtime, "tab"));
            Host.Frames(1);
            lobby.AssertNoExceptions();

            // If Start did not add this button, Find returns null and GetComponent throws.
            var modList = buttons.Find("Muck Replayable Mod List").GetComponent<Button>();
            modList.onClick.Invoke();
            Assert.True(UiInputLock.IsHeld("mod-list"));
            Host.Frames(1);
            lobby.AssertNoExceptions();
        }
        finally
        {
            // Runs even after a failed assert: closes the mod list and sends one Escape frame so
            // no window stays open for later facts.
            ModListOverlay.Close();
            Input.SetKey(KeyCode.Escape, true);
            Host.Frames(1);
            Input.SetKey(KeyCode.Escape, false);
            UnityEngine.Object.DestroyImmediate(menu.gameObject);
        }
    }

    [Fact]
    public void HostedLobbyCarriesReforgedKeysAndTheHostsModifiersSurviveGameStart()
    {
        using var menu = new LobbyMenu();
        // Cloned so the pending generation settings can be put back once hosting has written them.
        var generationBefore = WorldGenerationRuntime.Pending.Clone();
        var runtime = ReforgedRuntime.Instance;
        runtime.OpenPanel(Panel.Join);
        // The setup is opened with argument -1, and the flags set on the returned hostModifiers
        // are what StartConfiguredHosting publishes.
        AccessTools.Method(typeof(ReforgedRuntime), "OpenHostSetup").Invoke(runtime, new object[] { -1 });
        var chosen = Field<WorldModifierSettings>(runtime, "hostModifiers");
        chosen.FriendlyVillagers = true;
        chosen.NoHunger = true;
        AccessTools.Method(typeof(ReforgedRuntime), "StartConfiguredHosting").Invoke(runtime, null);
        // Three frames let the lobby be created and its data written before it is read.
        Host.Frames(3);
        menu.AssertNoExceptions();

        Lobby lobby = menu.Steam.currentLobby;
        Assert.NotEqual(0UL, lobby.Id.Value);
        Assert.Equal("Player's World", lobby.GetData("MRName"));
        Assert.Equal("50", lobby.GetData("MRProtocol"));
        Assert.Equal("2.0.3", lobby.GetData("MRVersion"));
        // Modifiers are stored as the decimal text of ToMask, and generation as an encoded blob
        // whose GeneratorVersion must decode as 3.
        Assert.Equal(chosen.ToMask().ToString(), lobby.GetData("MRModifiers"));
        Assert.True(WorldGenerationSettings.TryDecode(lobby.GetData("MRWorldGeneration"), out var generation));
        Assert.Equal(3, generation.GeneratorVersion);

        // Both pending states are reset to defaults before GameManager is created, so
        // FriendlyVillagers reading true afterwards must come from the hosted settings.
        WorldGenerationRuntime.SetPending(generationBefore);
        WorldModifierState.SetPending(new WorldModifierSettings());
        var game = new GameObject("Game").AddComponent<GameManager>();
        var status = game.gameObject.AddComponent<PlayerStatus>();
        try
        {
            Assert.True(WorldModifierState.Active.FriendlyVillagers);
            Assert.False(WorldModifierState.Active.InfiniteCoins);
            // With NoHunger active, Hunger leaves hunger at 100; after ApplyNow with defaults the
            // same call lowers it.
            status.Hunger();
            Assert.Equal(100f, status.hunger);
            WorldModifierState.ApplyNow(new WorldModifierSettings());
            status.Hunger();
            Assert.True(status.hunger < 100f);
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(game.gameObject);
            // The PlayerStatus singleton is cleared by hand and the modifiers reset so later facts
            // run with defaults.
            PlayerStatus.Instance = null;
            WorldModifierState.ApplyNow(new WorldModifierSettings());
        }
    }

    [Fact]
    public void PasswordJoinAcceptsOnlyTheHostsPassword()
    {
        using var menu = new LobbyMenu();
        Assert.True(menu.Steam.CreateLobby().Result);
        Lobby lobby = menu.Steam.currentLobby;
        // Forty characters, so both the full text and its first MaxPassword characters must
        // validate, and the stored MRPassword must not contain the text in clear.
        string longPassword = new string('k', 40);
        LobbyHostingSettings.Apply(lobby, "Locked", longPassword, false);
        Assert.True(LobbyHostingSettings.RequiresPassword(lobby));
        Assert.DoesNotContain("kkkk", lobby.GetData("MRPassword"));
        Assert.True(LobbyHostingSettings.ValidatePassword(lobby, longPassword));
        Assert.True(LobbyHostingSettings.ValidatePassword(lobby, longPassword.Substring(0, LobbyHostingSettings.MaxPassword)));
        Assert.False(LobbyHostingSettings.ValidatePassword(lobby, "wrong"));
        // Reapplying with an empty password removes the requirement, after which any input
        // validates.
        LobbyHostingSettings.Apply(lobby, "Open", string.Empty, true);
        Assert.False(LobbyHostingSettings.RequiresPassword(lobby));
        Assert.True(LobbyHostingSettings.ValidatePassword(lobby, "anything"));
    }

    [Fact]
    public void ClientsMirrorTheHostsLiveLobbySettingsAndCannotEditThem()
    {
        using var menu = new LobbyMenu();
        Assert.True(menu.Steam.CreateLobby().Result);
        Lobby lobby = menu.Steam.currentLobby;
        LobbyMenu.Update(menu.Settings.difficultySetting, 1);
        // Fields are difficulty, friendly fire, mode and seed: difficulty 1, the other two rows at
        // 0 and an empty seed give 1|0|0|.
        Assert.Equal("1|0|0|", lobby.GetData("MRLiveSettings"));

        // Clearing the owner flag and setting another PlayerSteamId turns the local side into a
        // client that follows the lobby data.
        LocalClient.serverOwner = false;
        menu.Steam.PlayerSteamId = 76561197960265730UL;
        // A value with only two fields is ignored, leaving difficulty at 1, while the four-field
        // value below is applied in full.
        lobby.SetData("MRLiveSettings", "3|1");
        Assert.Equal(1, menu.Settings.difficultySetting.setting);
        lobby.SetData("MRLiveSettings", "3|1|2|12345");
        Assert.Equal(3, menu.Settings.difficultySetting.setting);
        Assert.Equal(1, menu.Settings.friendlyFireSetting.setting);
        Assert.Equal(2, menu.Settings.gamemodeSetting.setting);
        Assert.Equal("12345", menu.Settings.seed.text);
        // Clients also get the seed field and each row's button made non-interactable, and their
        // own UpdateSetting is refused, so difficulty stays 3.
        Assert.False(menu.Settings.seed.interactable);
        Assert.False(menu.Settings.difficultySetting.GetComponentInChildren<Button>(true).interactable);
        LobbyMenu.Update(menu.Settings.difficultySetting, 0);
        Assert.Equal(3, menu.Settings.difficultySetting.setting);
    }

    [Fact]
    public void LiveSettingsPublishWithoutSteamManagerIsHarmless()
    {
        using var menu = new LobbyMenu();
        // With no SteamManager to publish through, the change must still apply locally; an
        // exception inside UpdateSetting would surface through Invoke and fail the fact.
        SteamManager.Instance = null;
        LobbyMenu.Update(menu.Settings.gamemodeSetting, 2);
        Assert.Equal(2, menu.Settings.gamemodeSetting.setting);
    }
}
