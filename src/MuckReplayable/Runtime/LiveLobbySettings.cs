/*
 * This file keeps the lobby settings screen in step between players through Steam lobby data. The
 * host packs difficulty, friendly fire, gamemode and seed into one pipe-separated lobby value
 * whenever a setting or the seed changes. Each lobby data change and each lobby opening runs
 * Apply. On clients, Apply unpacks that value into the UI; on every machine it ends by enabling
 * the setting controls only for the host. The UpdateSetting prefix blocks clients except while
 * remote values are being written. The lobby-open postfix also adds an invite-friends button
 * beside the start button.
 */
using System;
using System.Linq;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MuckReforged
{
    internal static class LiveLobbySettings
    {
        /// <summary>
        /// The lobby data key that holds the packed settings string.
        /// </summary>
        private const string Key = "MRLiveSettings";
        /// <summary>
        /// True only while Apply writes received values. It lets UpdateSetting run on a client and
        /// stops Publish from sending the values back.
        /// </summary>
        internal static bool ApplyingRemote;
        internal static bool IsHost
        {
            get
            {
                // With no Steam manager, or no current lobby (ID 0), the local player counts as
                // host, so offline play keeps full control of the settings.
                if (SteamManager.Instance == null || SteamManager.Instance.currentLobby.Id.Value == 0UL) return true;
                ulong local = SteamManager.Instance.PlayerSteamId.Value;
                // Falls back to the Steam client's ID when the manager has no player ID yet.
                if (local == 0UL) local = SteamClient.SteamId.Value;
                return LocalClient.serverOwner || (local != 0UL && SteamManager.Instance.currentLobby.Owner.Id.Value == local);
            }
        }

        internal static void Publish()
        {
            // Only the host publishes, and never while received values are being applied.
            if (!IsHost || ApplyingRemote || LobbySettings.Instance == null || SteamManager.Instance == null) return;
            var settings = LobbySettings.Instance;
            // The field order is difficulty, friendly fire, gamemode, seed, for example
            // "2|0|1|abc". Apply reads the fields by these positions.
            SteamManager.Instance.currentLobby.SetData(Key, string.Join("|", new[] {
                settings.difficultySetting.setting.ToString(), settings.friendlyFireSetting.setting.ToString(),
                settings.gamemodeSetting.setting.ToString(), settings.seed.text ?? string.Empty }));
        }

        internal static void Apply(Lobby lobby)
        {
            if (LobbySettings.Instance == null || lobby.Id.Value == 0UL) return;
            // Ignores data-change events for any lobby other than the one currently joined.
            if (SteamManager.Instance == null || SteamManager.Instance.currentLobby.Id.Value != lobby.Id.Value) return;
            // The host does not read its own published value back; it only refreshes which
            // controls can be used.
            if (IsHost) { ApplyAuthority(lobby); return; }
            string value = lobby.GetData(Key); if (string.IsNullOrWhiteSpace(value)) return;
            // A value with fewer than four parts is dropped as a whole. Parts after the fourth are
            // ignored.
            var parts = value.Split('|'); if (parts.Length < 4) return;
            // The flag is set around the writes so the UpdateSetting prefix lets them through and
            // the Publish calls they trigger return at once. The finally block clears it even if a
            // reflected call throws.
            ApplyingRemote = true;
            try
            {
                // Each index is clamped to its option range before UpdateSetting is invoked on
                // that widget. For example, a received 7 for difficulty becomes 3. A part that is
                // not a number leaves its setting unchanged.
                if (int.TryParse(parts[0], out int setting)) AccessTools.Method(typeof(UiSettings), "UpdateSetting")?.Invoke(LobbySettings.Instance.difficultySetting, new object[] { Mathf.Clamp(setting, 0, 3) });
                if (int.TryParse(parts[1], out setting)) AccessTools.Method(typeof(UiSettings), "UpdateSetting")?.Invoke(LobbySettings.Instance.friendlyFireSetting, new object[] { Mathf.Clamp(setting, 0, 1) });
                if (int.TryParse(parts[2], out setting)) AccessTools.Method(typeof(UiSettings), "UpdateSetting")?.Invoke(LobbySettings.Instance.gamemodeSetting, new object[] { Mathf.Clamp(setting, 0, 2) });
                // Setting the text raises onValueChanged. Its Publish listener returns at once
                // because ApplyingRemote is still true.
                LobbySettings.Instance.seed.text = parts[3];
            }
            finally { ApplyingRemote = false; }
            // Runs after the values are written, so the client's controls end up locked.
            ApplyAuthority(lobby);
        }

        internal static void ApplyAuthority(Lobby lobby)
        {
            if (LobbySettings.Instance == null) return;
            ulong local = SteamManager.Instance != null ? SteamManager.Instance.PlayerSteamId.Value : 0UL;
            if (local == 0UL) local = SteamClient.SteamId.Value;
            // The same host test as IsHost, but checked against the given lobby's owner. It has no
            // fallback that treats the player as host when there is no lobby.
            bool host = LocalClient.serverOwner || (local != 0UL && lobby.Owner.Id.Value == local);
            LobbySettings.Instance.seed.interactable = host;
            // Includes inactive children, so hidden buttons are locked as well.
            foreach (var settings in new[] { LobbySettings.Instance.difficultySetting, LobbySettings.Instance.friendlyFireSetting, LobbySettings.Instance.gamemodeSetting })
                foreach (var button in settings.GetComponentsInChildren<Button>(true)) button.interactable = host;
        }
    }

    [HarmonyPatch(typeof(UiSettings), "UpdateSetting")]
    internal static class HostOnlyLobbySettingPatch
    {
        /// <summary>
        /// Returning false skips the original UpdateSetting, so a client's own clicks change
        /// nothing. The host and remote application both pass.
        /// </summary>
        static bool Prefix() { return LiveLobbySettings.ApplyingRemote || LiveLobbySettings.IsHost; }
        /// <summary>
        /// Harmony runs this after every UpdateSetting call, even a skipped one. Publish itself
        /// limits sending to the host.
        /// </summary>
        static void Postfix() { LiveLobbySettings.Publish(); }
    }

    [HarmonyPatch(typeof(LobbySettings), "Start")]
    internal static class LobbySettingsLiveCallbacksPatch
    {
        static void Postfix(LobbySettings __instance)
        {
            // Every edit to the seed text is published as it happens.
            __instance.seed.onValueChanged.AddListener(x => LiveLobbySettings.Publish());
            // Sends the host's starting values as soon as the settings screen starts.
            if (LiveLobbySettings.IsHost) LiveLobbySettings.Publish();
        }
    }

    // Add the invite button next to the start button when the lobby opens.
    [HarmonyPatch(typeof(LobbyVisuals), "OpenLobby")]
    internal static class LobbySocialUiPatch
    {
        /// <summary>
        /// Created once from the start button and reused on later lobby openings.
        /// </summary>
        private static Button inviteButton;
        private static Button arrangedStartButton;
        /// <summary>
        /// The start button's position and width, recorded the first time it is arranged by hand.
        /// Later openings split from this original size, not from the already halved one.
        /// </summary>
        private static Vector2 originalStartPosition;
        private static float originalStartWidth;

        static void Postfix(Lobby lobby)
        {
            // Applies lobby data and host authority first, so this happens even when the start
            // button is missing.
            LiveLobbySettings.Apply(lobby);
            var settings = LobbySettings.Instance; if (settings == null || settings.startButton == null) return;
            if (inviteButton == null)
            {
                var start = settings.startButton.GetComponent<Button>();
                if (start == null) return;
                // Clones the start button so the invite button matches its look.
                inviteButton = UnityEngine.Object.Instantiate(start, start.transform.parent);
                inviteButton.gameObject.name = "MuckReplayableInviteFriends";
                var text = inviteButton.GetComponentInChildren<TMP_Text>(true);
                if (text != null)
                {
                    text.text = LocalizationService.Ui("ui_invite_friends");
                    text.enableWordWrapping = false;
                    text.enableAutoSizing = true;
                    text.fontSizeMin = 16f;
                    text.overflowMode = TextOverflowModes.Ellipsis;
                }
                // A fresh event removes any click listeners carried over from the clone, so
                // clicking invite cannot also start the game.
                inviteButton.onClick = new Button.ButtonClickedEvent();
                inviteButton.onClick.AddListener(() => SteamManager.Instance?.OpenFriendOverlayForGameInvite());
            }
            inviteButton.gameObject.SetActive(true);
            ArrangeActions(settings.startButton.GetComponent<Button>(), inviteButton);
        }

        private static void ArrangeActions(Button start, Button invite)
        {
            if (start == null || invite == null) return;
            Transform parent = start.transform.parent;
            // When the parent has a layout group, the group positions the button. Otherwise the
            // positions are set by hand below.
            var group = parent != null ? parent.GetComponent<LayoutGroup>() : null;
            var layout = invite.GetComponent<LayoutElement>() ?? invite.gameObject.AddComponent<LayoutElement>();
            var canvas = invite.GetComponent<CanvasGroup>() ?? invite.gameObject.AddComponent<CanvasGroup>();
            canvas.alpha = 1f; canvas.interactable = true; canvas.blocksRaycasts = true;
            if (group != null)
            {
                layout.ignoreLayout = false;
                // Places invite directly after start, capped at the last valid sibling index.
                invite.transform.SetSiblingIndex(Mathf.Min(parent.childCount - 1, start.transform.GetSiblingIndex() + 1));
                LayoutRebuilder.ForceRebuildLayoutImmediate(parent as RectTransform);
                return;
            }

            var startRect = start.transform as RectTransform;
            var inviteRect = invite.transform as RectTransform;
            if (startRect == null || inviteRect == null) return;
            layout.ignoreLayout = true;
            // Geometry is recorded again only when a different start button object appears.
            if (arrangedStartButton != start)
            {
                arrangedStartButton = start;
                originalStartPosition = startRect.anchoredPosition;
                // The recorded width has a floor of 180, so a narrower start button is split as if
                // it were 180 wide.
                originalStartWidth = Mathf.Max(180f, startRect.rect.width);
            }
            // Example: a 300-wide start gives width (300-12)/2 = 144 and offset (144+12)/2 = 78.
            // The two buttons sit 78 to each side of the original position with a gap of 12. The
            // width never drops below 84.
            float width = Mathf.Max(84f, (originalStartWidth - 12f) * .5f);
            float offset = (width + 12f) * .5f;
            startRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            inviteRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            startRect.anchoredPosition = originalStartPosition + Vector2.left * offset;
            inviteRect.anchoredPosition = originalStartPosition + Vector2.right * offset;
            inviteRect.anchorMin = startRect.anchorMin;
            inviteRect.anchorMax = startRect.anchorMax;
            inviteRect.pivot = startRect.pivot;
            // Moved to the last sibling so it draws above its siblings.
            invite.transform.SetAsLastSibling();
        }
    }

    // Subscribe once per game boot.
    [HarmonyPatch(typeof(SteamManager), "Start")]
    internal static class LobbyDataChangedSubscriptionPatch
    {
        /// <summary>
        /// Static, so it persists if SteamManager starts again and the handler is added only once.
        /// </summary>
        private static bool subscribed;
        static void Postfix()
        {
            if (subscribed) return;
            // From here on, Apply runs for each lobby data change that Steam reports.
            SteamMatchmaking.OnLobbyDataChanged += LiveLobbySettings.Apply;
            subscribed = true;
        }
    }
}
