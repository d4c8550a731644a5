// Stand-in for Facepunch.Steamworks (Steam is a sign-in and lobby service, not rebuilt): local sign-in, lobbies kept in memory, the other signed-in accounts as friends, no microphone, no achievements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public override string ToString() => Value.ToString();
    }

    public enum P2PSend { Unreliable }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }
        public static string Name { get; private set; } = string.Empty;
        /// <summary>
        /// The appid is ignored and the same fixed account named Player is always signed in, while
        /// Facepunch.Steamworks connects to the running Steam client and throws if that fails.
        /// </summary>
        public static void Init(uint appid) => SignIn(76561197960265729UL, "Player");
        // The host's part: signs in as an account, so that another account's lobbies can be hosted and found.
        public static void SignIn(SteamId account, string name) { IsValid = true; SteamId = account; Name = name; Accounts.Add(account.Value); }
        internal static readonly HashSet<ulong> Accounts = new HashSet<ulong>();
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) => Id = steamid;
        public string Name => Id.Value == SteamClient.SteamId.Value ? SteamClient.Name : Id.Value.ToString();
        // A friend in a lobby is playing this game, in that lobby.
        public bool IsPlayingThisGame => GameInfo != null;
        public FriendGameInfo? GameInfo => Lobby.Of(Id) is Lobby lobby ? new FriendGameInfo(lobby) : null;
        /// <summary>
        /// Completes at once with true, while Steam fetches the friend's info from its servers.
        /// </summary>
        public Task<bool> RequestInfoAsync() => Task.FromResult(true);
    }

    public struct FriendGameInfo
    {
        internal FriendGameInfo(Lobby lobby) => Lobby = lobby;
        public Lobby? Lobby { get; }
    }

    public static class SteamFriends
    {
        // The other accounts that have signed in.
        public static IEnumerable<Friend> GetFriends() => SteamClient.Accounts.Where(id => id != SteamClient.SteamId.Value).Select(id => new Friend(id)).ToArray();
    }

    public static class SteamMatchmaking
    {
        public static LobbyQuery LobbyList => default;
        public static event Action<Lobby> OnLobbyDataChanged;
        internal static void DataChanged(Lobby lobby) => OnLobbyDataChanged?.Invoke(lobby);
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100) =>
            Task.FromResult<Lobby?>(SteamClient.IsValid ? Lobby.Create(SteamClient.SteamId, maxMembers) : null);
    }

    public static class SteamUser
    {
        public static bool VoiceRecord { get; set; }
        public static bool HasVoiceData => false;
        /// <summary>
        /// A fixed rate here, while Facepunch.Steamworks reports the optimal sample rate from the
        /// Steam voice API.
        /// </summary>
        public static uint SampleRate => 48000;
        public static byte[] ReadVoiceDataBytes() => null;
        /// <summary>
        /// Copies the input bytes unchanged, while Facepunch.Steamworks decodes compressed Steam
        /// voice data into PCM samples.
        /// </summary>
        public static int DecompressVoice(byte[] from, Stream output) { output.Write(from, 0, from.Length); return from.Length; }
    }

    public static class SteamUserStats
    {
        public static IEnumerable<Achievement> Achievements => Enumerable.Empty<Achievement>();
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        sealed class State
        {
            internal SteamId Owner;
            internal int MaxMembers;
            internal bool Public, Joinable = true;
            internal readonly List<SteamId> Members = new List<SteamId>();
            internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            internal readonly Dictionary<(ulong, string), string> MemberData = new Dictionary<(ulong, string), string>();
        }
        static readonly Dictionary<ulong, State> states = new Dictionary<ulong, State>();
        static ulong lastId = 109775240000000000UL;

        public Lobby(SteamId id) => Id = id;
        public SteamId Id { get; }
        State Known { get { lock (states) return states.TryGetValue(Id.Value, out var s) ? s : null; } }
        bool Owned => Known is { } s && s.Owner.Value == SteamClient.SteamId.Value;

        internal static Lobby Create(SteamId owner, int maxMembers)
        {
            var state = new State { Owner = owner, MaxMembers = maxMembers };
            state.Members.Add(owner);
            lock (states) { states[++lastId] = state; return new Lobby(lastId); }
        }

        // The lobby a member last entered, if any.
        internal static Lobby? Of(SteamId member)
        {
            lock (states)
                foreach (var p in states.Reverse()) if (p.Value.Members.Any(m => m.Value == member.Value)) return new Lobby(p.Key);
            return null;
        }

        // The joinable public lobbies holding every key/value, with the free slots asked, at most max of them.
        internal static Lobby[] Find((string key, string value)[] filters, int slots, int max)
        {
            lock (states)
                return states.Where(p => p.Value.Public && p.Value.Joinable && p.Value.MaxMembers - p.Value.Members.Count >= slots
                        && filters.All(f => p.Value.Data.TryGetValue(f.key, out var v) && v == f.value))
                    .Take(max > 0 ? max : int.MaxValue).Select(p => new Lobby(p.Key)).ToArray();
        }

        public Friend Owner => new Friend(Known?.Owner ?? default);
        public int MemberCount => Known?.Members.Count ?? 0;
        public int MaxMembers => Known?.MaxMembers ?? 0;
        public bool Refresh() => Known != null;

        public string GetData(string key) { var s = Known; lock (states) return s != null && s.Data.TryGetValue(key, out var v) ? v : string.Empty; }
        public bool SetData(string key, string value)
        {
            if (!Owned) return false;
            var s = Known;
            lock (states) { if (s.Data.TryGetValue(key, out var old) && old == value) return true; s.Data[key] = value; }
            // The event is raised at once on the caller's thread here, while with Steam it arrives
            // later through a callback.
            SteamMatchmaking.DataChanged(this);
            return true;
        }

        public string GetMemberData(Friend member, string key) { var s = Known; lock (states) return s != null && s.MemberData.TryGetValue((member.Id.Value, key), out var v) ? v : string.Empty; }
        public void SetMemberData(string key, string value) { var s = Known; if (s != null) lock (states) s.MemberData[(SteamClient.SteamId.Value, key)] = value; }

        public bool SetPublic() { if (Owned) Known.Public = true; return Owned; }
        public bool SetFriendsOnly() { if (Owned) Known.Public = false; return Owned; }
        public bool SetJoinable(bool b) { if (Owned) Known.Joinable = b; return Owned; }
    }

    public struct LobbyQuery
    {
        (string key, string value)[] filters;
        int slots, max;
        public LobbyQuery WithKeyValue(string key, string value) { var q = this; q.filters = [.. filters ?? [], (key, value)]; return q; }
        public LobbyQuery WithSlotsAvailable(int minSlots) { var q = this; q.slots = minSlots; return q; }
        public LobbyQuery WithMaxResults(int max) { var q = this; q.max = max; return q; }
        /// <summary>
        /// Has no effect here, while with Steam it widens the search to lobbies in any region.
        /// </summary>
        public LobbyQuery FilterDistanceWorldwide() => this;
        public Task<Lobby[]> RequestAsync() => Task.FromResult(Lobby.Find(filters ?? [], slots, max));
    }

    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }

    public struct Achievement
    {
        public Achievement(string name) => Identifier = name;
        public string Identifier { get; }
        public string Name => Identifier;
        public string Description => string.Empty;
        public bool State => false;
        public DateTime? UnlockTime => null;
        public Image? GetIcon() => null;
        public Task<Image?> GetIconAsync(int timeout = 0) => Task.FromResult<Image?>(null);
    }
}

namespace Steamworks.ServerList
{
    // The mod names this namespace in a using directive; a namespace exists in a referenced assembly only through a type.
    public class Internet { }
}
