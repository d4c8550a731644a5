/*
 * Handles the host-only chat commands /bloodmoon and /merchant and replies to them in chat.
 */
using System;
using UnityEngine;

namespace MuckReforged
{
    internal static class ReplayableCommandService
    {
        /// <summary>
        /// Returns true whenever the text is one of the two commands, even when it is refused or
        /// fails, and false for any other text so it can go on as ordinary chat.
        /// </summary>
        internal static bool TryExecute(string raw)
        {
            var words = (raw ?? string.Empty).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return false;
            // For example, "  /BloodMoon now" splits into "/BloodMoon" and "now" and matches
            // "/bloodmoon". Any extra words are ignored.
            string command = words[0].ToLowerInvariant();
            if (command != "/bloodmoon" && command != "/merchant") return false;
            if (!LocalClient.serverOwner) { Reply("Only the lobby host can use Replayable event commands."); return true; }
            bool ok = command == "/bloodmoon"
                ? ReplayableEventController.ForceBloodMoon()
                : (ReplayableEventController.Instance != null && ReplayableEventController.Instance.ForceMerchant());
            Reply(ok
                ? (command == "/bloodmoon" ? "Blood Moon will begin at dusk (or immediately if it is night)." : "Travelling Merchant summoned. Check the map for the purple Merchant marker.")
                : (command == "/bloodmoon" ? "Blood Moon could not be activated in this world." : "Merchant could not be spawned here (the event may already be active)."));
            return true;
        }

        private static void Reply(string message)
        {
            try
            {
                // The host broadcasts the reply under the sender name "Replayable", while other
                // players only see it added to their own chat box. Any error is logged and
                // otherwise ignored.
                if (LocalClient.serverOwner) ServerSend.SendChatMessage(-1, "Replayable", message);
                else if (ChatBox.Instance != null) ChatBox.Instance.AppendMessage(-1, message, string.Empty);
            }
            catch (Exception error) { Plugin.Log.LogDebug("Command reply skipped: " + error.Message); }
        }
    }
}
