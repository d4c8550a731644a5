/*
 * Tracks, on the host, which peers were on the roster at the last tick and keeps each Steam id's
 * last committed PlayerRunSave, so a world save can store a snapshot for every participant. Commit
 * stores snapshots and clears any uncertain or expected-departure mark for those ids.
 * ExpectDeparture marks a client whose exit checkpoint is done. Tick then compares the previous
 * roster with SaveCheckpointSafety.CurrentRoster and flags any other disappearance as uncertain,
 * which aborts the running checkpoint. Export and Reset move the committed set to and from saved
 * ParticipantSave entries, and Encode and Decode turn one snapshot into XML text and back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace MuckReforged
{
    // Keeps each peer's last committed checkpoint snapshot for the current world.
    // A peer that leaves without an exit checkpoint is an uncertain departure:
    // its last committed snapshot is kept and saved again, never a newer guess.
    internal static class ParticipantSaves
    {
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PlayerRunSave));
        /// <summary>
        /// Keyed by Steam id, with a later commit for the same id overwriting the earlier one.
        /// Entries are added only by Commit and Reset and removed only by EndSession or Reset.
        /// </summary>
        static readonly Dictionary<ulong, PlayerRunSave> committed = new Dictionary<ulong, PlayerRunSave>();
        /// <summary>
        /// Client id to Steam id as seen on the previous Tick; a peer found here but not in the
        /// current roster has left.
        /// </summary>
        static readonly Dictionary<int, ulong> present = new Dictionary<int, ulong>();
        /// <summary>
        /// Departures announced by ExpectDeparture; a matching departure in Tick uses up the entry,
        /// and a later Commit for that Steam id also drops it.
        /// </summary>
        static readonly Dictionary<int, ulong> expected = new Dictionary<int, ulong>();
        static readonly HashSet<ulong> uncertain = new HashSet<ulong>();
        static bool exiting;

        internal static bool HasUncertainDepartures => uncertain.Count > 0;

        /// <summary>
        /// Turns false after BeforeExit and stays false until EndSession resets the flag.
        /// </summary>
        internal static bool LocalReady => !exiting && GameManager.instance != null
            && GameManager.state == GameManager.GameState.Playing && !SaveLateJoinGate.Active;

        internal static bool IsReady(int client)
        {
            // Needs both a server Client whose player is ready and a non-null PlayerManager for
            // the same id; a missing table or entry gives false.
            return Server.clients != null
                && Server.clients.TryGetValue(client, out Client peer) && peer?.player != null && peer.player.ready
                && GameManager.players != null && GameManager.players.TryGetValue(client, out PlayerManager manager) && manager != null;
        }

        internal static string Encode(PlayerRunSave player)
        {
            XmlSerializerNamespaces names = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from writing
            // the xsi and xsd declarations on the root element.
            names.Add("", "");
            StringBuilder text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                Serializer.Serialize(writer, player, names);
            return text.ToString();
        }

        internal static PlayerRunSave Decode(string text)
        {
            // DTDs are refused and no resolver is set, so external entities are not loaded; null
            // text becomes an empty document, which makes Deserialize throw.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(text ?? ""), settings))
                return Serializer.Deserialize(reader) as PlayerRunSave
                    ?? throw new InvalidDataException("Empty participant snapshot.");
        }

        internal static void Commit(Dictionary<ulong, PlayerRunSave> snapshots)
        {
            foreach (KeyValuePair<ulong, PlayerRunSave> pair in snapshots)
            {
                // Entries with Steam id 0 or a null snapshot are skipped.
                if (pair.Key == 0UL || pair.Value == null) continue;
                committed[pair.Key] = pair.Value;
                uncertain.Remove(pair.Key);
                // The keys are copied with ToList first, because removing from expected while
                // enumerating it would throw. After this, a later departure of that client counts
                // as uncertain unless ExpectDeparture is called again.
                foreach (int client in expected.Where(entry => entry.Value == pair.Key).Select(entry => entry.Key).ToList())
                    expected.Remove(client);
            }
        }

        // The peer leaves right after its exit checkpoint was committed.
        internal static void ExpectDeparture(int client)
        {
            // Looks up the roster from the last Tick first and then the live roster; a client
            // found in neither is not recorded.
            if (present.TryGetValue(client, out ulong steam) || SaveCheckpointSafety.CurrentRoster().TryGetValue(client, out steam))
                expected[client] = steam;
        }

        internal static void Tick()
        {
            // Off the host, or with no world, present is emptied, so the next host Tick has no
            // earlier roster and reports no departures.
            if (!LocalClient.serverOwner || GameManager.instance == null) { present.Clear(); return; }
            Dictionary<int, ulong> roster = SaveCheckpointSafety.CurrentRoster();
            foreach (KeyValuePair<int, ulong> peer in present)
            {
                // A slot that now holds a different Steam id counts as the old occupant leaving.
                if (roster.TryGetValue(peer.Key, out ulong steam) && steam == peer.Value) continue;
                // For example, with present {1:A, 2:B}, a roster of {1:A} and expected {2:B}, the
                // entry for client 2 is consumed with no warning; with expected empty, B becomes
                // uncertain instead.
                if (expected.TryGetValue(peer.Key, out ulong departed) && departed == peer.Value) expected.Remove(peer.Key);
                else if (peer.Value != 0UL)
                {
                    uncertain.Add(peer.Value);
                    // Runs once for each peer that left unannounced.
                    SaveCheckpointSafety.AbortForRosterChange();
                    Plugin.Log.LogWarning("Participant " + peer.Value + " left without an exit checkpoint; keeping their last committed snapshot.");
                }
            }
            present.Clear();
            foreach (KeyValuePair<int, ulong> peer in roster) present[peer.Key] = peer.Value;
        }

        internal static IEnumerable<ParticipantSave> Export()
        {
            // Sorting by Steam id gives a stable order, and ToList fixes the result so later
            // commits don't change it.
            return committed.OrderBy(pair => pair.Key)
                .Select(pair => new ParticipantSave { SteamId = pair.Key, Player = pair.Value })
                .ToList();
        }

        internal static void Reset(IEnumerable<ParticipantSave> saved)
        {
            // Clearing first makes a load replace the committed set rather than merge into it. A
            // null list loads nothing, and for a repeated Steam id the last entry wins.
            EndSession();
            foreach (ParticipantSave entry in saved ?? Enumerable.Empty<ParticipantSave>())
                if (entry != null && entry.SteamId != 0UL && entry.Player != null)
                    committed[entry.SteamId] = entry.Player;
        }

        internal static void EndSession()
        {
            committed.Clear();
            present.Clear();
            expected.Clear();
            uncertain.Clear();
            // Cleared so that the next session can answer checkpoints again.
            exiting = false;
        }

        // A follower that is quitting must not answer a new checkpoint.
        internal static void BeforeExit() => exiting = true;
    }
}
