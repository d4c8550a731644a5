/*
 * Writes a hosted lobby's room name, listing flag, visibility and password record into Steam lobby
 * data, and checks a joiner's typed password against that record. Apply stores a fresh random salt
 * together with the SHA-256 hex of salt, newline and password. ValidatePassword splits the stored
 * value at the first colon and rehashes with that salt. Room names and passwords pass through one
 * shared Clean step, so host and joiner sanitize the same way before hashing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Steamworks;
using Steamworks.Data;

namespace MuckReforged
{
    // Room name, listing and password of a hosted lobby. The password itself never
    // leaves the host: the lobby keeps a salted hash that the joining client checks.
    internal static class LobbyHostingSettings
    {
        internal const int MaxRoomName = 40;
        internal const int MaxPassword = 32;
        const string PasswordKey = "MRPassword";

        internal static void Apply(Lobby lobby, string roomName, string password, bool publicListing)
        {
            // A lobby id of 0 means there is no lobby, so nothing is written.
            if (lobby.Id.Value == 0) return;
            LobbyMetadata.Apply(lobby);
            WorldModifierState.SetLobbyData(lobby);
            lobby.SetData("MRName", SanitizeRoomName(roomName));
            lobby.SetData("MRListed", publicListing ? "1" : "0");
            // A running world that is closed to late joins stays hidden.
            if (GameManager.instance == null || LateJoinService.Access != LateJoinService.LobbyAccess.Closed)
            {
                if (publicListing) lobby.SetPublic();
                else lobby.SetFriendsOnly();
            }
            password = SanitizePassword(password);
            // An empty password writes an empty value, which RequiresPassword and ValidatePassword
            // both read as no password.
            if (password.Length == 0) { lobby.SetData(PasswordKey, string.Empty); return; }
            // Each Apply makes a new salt, so hosting with the same password stores a different
            // value every time.
            string salt = Guid.NewGuid().ToString("N");
            lobby.SetData(PasswordKey, salt + ":" + Hash(salt, password));
        }

        internal static string DefaultRoomName()
        {
            string owner = null;
            // Any failure reading the Steam name leaves owner null, so the generic name is used.
            try { if (SteamClient.IsValid) owner = new Friend(SteamClient.SteamId).Name; } catch { }
            return SanitizeRoomNameInput(string.IsNullOrWhiteSpace(owner) ? "Muck Reforged World" : owner.Trim() + "'s World");
        }

        internal static bool RequiresPassword(Lobby lobby) => !string.IsNullOrEmpty(lobby.GetData(PasswordKey));

        internal static bool ValidatePassword(Lobby lobby, string password)
        {
            string stored = lobby.GetData(PasswordKey);
            if (string.IsNullOrEmpty(stored)) return true;
            int split = stored.IndexOf(':');
            // With no colon, or a colon at index 0 (an empty salt), every password is rejected.
            if (split <= 0) return false;
            byte[] expected = Encoding.ASCII.GetBytes(stored.Substring(split + 1));
            byte[] actual = Encoding.ASCII.GetBytes(Hash(stored.Substring(0, split), SanitizePassword(password)));
            // The two hex strings are compared in constant time.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }

        internal static string SanitizeRoomName(string name)
        {
            // Runs of spaces collapse and leading or trailing ones go, so "  my   room " becomes
            // "my room". A name left empty falls back to DefaultRoomName.
            string clean = string.Join(" ", SanitizeRoomNameInput(name).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return clean.Length == 0 ? DefaultRoomName() : clean;
        }

        internal static string SanitizeRoomNameInput(string name) => Clean(name, MaxRoomName, true);

        internal static string SanitizePassword(string password) => Clean(password, MaxPassword, false);

        static string Clean(string text, int limit, bool spaces)
        {
            // For room names, every whitespace character, tabs and newlines included, first
            // becomes a space and so survives the control filter. For passwords those characters
            // are control characters and are dropped.
            string clean = new string((text ?? string.Empty)
                .Select(c => spaces && char.IsWhiteSpace(c) ? ' ' : c)
                .Where(c => !char.IsControl(c)).ToArray());
            if (clean.Length <= limit) return clean;
            // If the cut would end on a high surrogate, one character fewer keeps the pair whole.
            // With limit 32 and a pair at indices 31 and 32, only 31 characters are kept.
            return clean.Substring(0, char.IsHighSurrogate(clean[limit - 1]) ? limit - 1 : limit);
        }

        static string Hash(string salt, string password)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "\n" + password)));
        }
    }
}
