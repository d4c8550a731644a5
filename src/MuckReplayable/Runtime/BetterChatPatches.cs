/*
 * This file extends ChatBox in three ways: a history of sent lines that the arrow keys recall,
 * dispatch of slash commands, and a temporary lift of two length limits, reached by reflection.
 * The SendMessage prefix saves maxMsgLength into Harmony's __state, and the postfix writes it
 * back. AppendMessage uses the same pairing for maxChars. Harmony runs postfixes even when a
 * prefix skips the original, so the saved values come back on every path. A Hotbar.Update prefix
 * skips the whole hotbar update while the chat is being typed in.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    [HarmonyPatch]
    internal static class BetterChatPatches
    {
        /// <summary>
        /// Sent lines, newest first. Index 0 is always the most recently stored line, and commands
        /// are stored as well as chat.
        /// </summary>
        private static readonly List<string> History = new List<string>();
        private static readonly FieldInfo MaxMessageLength = AccessTools.Field(typeof(ChatBox), "maxMsgLength");
        private static readonly FieldInfo MaxCharacters = AccessTools.Field(typeof(ChatBox), "maxChars");
        private static readonly MethodInfo ClearMessage = AccessTools.Method(typeof(ChatBox), "ClearMessage");
        /// <summary>
        /// The History index shown in the input field. -1 means no entry is selected and the field
        /// is a fresh line.
        /// </summary>
        private static int selected = -1;

        // ── Send message ─────────────────────────────────────────
        [HarmonyPatch(typeof(ChatBox), "SendMessage")]
        [HarmonyPrefix]
        static bool SendPrefix(ChatBox __instance, string message, out int __state)
        {
            // The value is saved before anything changes it, so SendPostfix restores it even when
            // this prefix returns false.
            __state = (int)MaxMessageLength.GetValue(__instance);
            // Blank input ends typing and clears the field without calling the original. The chat
            // still hides five seconds later.
            if (string.IsNullOrWhiteSpace(message))
            {
                __instance.typing = false;
                ClearMessage.Invoke(__instance, null);
                __instance.CancelInvoke("HideChat");
                __instance.Invoke("HideChat", 5f);
                return false;
            }
            // A line identical to the newest entry is not stored again, so resending the last
            // message leaves the history unchanged.
            if (History.Count == 0 || History[0] != message)
                History.Insert(0, message);
            // Reading index 0 is safe here because null and whitespace-only messages have already
            // returned above.
            if (message[0] == '/')
            {
                // The limit is lifted so a long command is not cut. If the command service does
                // not handle the text, it goes on to the original SendMessage with the limit still
                // lifted, and the postfix restores it afterwards.
                MaxMessageLength.SetValue(__instance, int.MaxValue);
                if (ReplayableCommandService.TryExecute(message))
                {
                    __instance.typing = false;
                    ClearMessage?.Invoke(__instance, null);
                    __instance.CancelInvoke("HideChat");
                    __instance.Invoke("HideChat", 5f);
                    return false;
                }
            }
            // Resets the history cursor so the next Up press starts from the newest entry.
            selected = -1;
            return true;
        }

        [HarmonyPatch(typeof(ChatBox), "SendMessage")]
        [HarmonyPostfix]
        static void SendPostfix(ChatBox __instance, int __state)
        {
            // Restore the configured max length after sending or command dispatch.
            MaxMessageLength.SetValue(__instance, __state);
        }

        // ── Append message (bypass char limit to show command output) ────────
        [HarmonyPatch(typeof(ChatBox), "AppendMessage")]
        [HarmonyPrefix]
        static void AppendPrefix(ChatBox __instance, int fromUser, out int __state)
        {
            // Saved so AppendPostfix can put the limit back after the original has run.
            __state = (int)MaxCharacters.GetValue(__instance);
            // Only bypass for server-sent messages; normal chat trimming stays intact
            if (fromUser < 0)
                MaxCharacters.SetValue(__instance, int.MaxValue);
        }

        [HarmonyPatch(typeof(ChatBox), "AppendMessage")]
        [HarmonyPostfix]
        static void AppendPostfix(ChatBox __instance, int __state)
        {
            MaxCharacters.SetValue(__instance, __state);
        }

        // ── Input history (UP/DOWN cycles previous messages) ─────────────────
        [HarmonyPatch(typeof(ChatBox), "UserInput")]
        [HarmonyPostfix]
        static void HistoryInput(ChatBox __instance)
        {
            // Runs after the original input handling. It only acts while typing and once at least
            // one line has been stored.
            if (!__instance.typing || History.Count == 0) return;
            int previous = selected;
            if (Input.GetKeyDown(KeyCode.UpArrow))
                selected = Mathf.Min(History.Count - 1, selected + 1);
            if (Input.GetKeyDown(KeyCode.DownArrow))
                selected = Mathf.Max(-1, selected - 1);
            // The field is rewritten only when the index changes, so the player's edits are not
            // overwritten every frame. Recalled text puts the caret at its end. Stepping down from
            // 0 to -1 clears the field.
            if (selected >= 0 && selected != previous)
            {
                __instance.inputField.text = History[selected];
                __instance.inputField.caretPosition = __instance.inputField.text.Length;
            }
            else if (selected < 0 && previous >= 0)
                __instance.inputField.text = string.Empty;
        }

        // ── Block hotbar slot switching while typing ──────────────────────────
        [HarmonyPatch(typeof(Hotbar), "Update")]
        [HarmonyPrefix]
        static bool BlockHotbarWhileTyping() =>
            ChatBox.Instance == null || !ChatBox.Instance.typing;
    }
}
