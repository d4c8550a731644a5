/*
 * Coordinates an all-or-nothing save between the host and its peers. The host freezes itself and
 * sends Freeze to each roster peer. Each peer freezes and acknowledges once its own transactions
 * settle. The host then sends Capture, collects one encoded player snapshot per peer, rechecks the
 * roster and commits everything in a single call. Wrapped packet handlers buffer incoming updates
 * once capture starts, and Finish replays or discards them before thawing time and input. A driver
 * component calls Tick every frame, and a Harmony prefix skips most frame updates while mutations
 * are blocked.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    // Makes a persisted checkpoint all-or-nothing across a cooperative run.
    // Every peer stops simulation before capturing local/authoritative state, returns
    // its ordinary +1 participant file, then the host verifies the matching roster and
    // atomically publishes the queued world snapshot.
    // Freeze and capture acknowledgements are separate: the last shared rain-chest/shop
    // transactions settle before the exact participant snapshot is taken.  Update RPCs
    // that would move a peer or mutate shared state are queued and replayed exactly once
    // after success/timeout/cancel and the simulation has thawed.
    internal static class SaveCheckpointSafety
    {
        /// <summary>
        /// Custom packet ids. Freeze, Capture and Resume go from host to peer; Ack goes from peer
        /// to host and carries a phase: 0 means frozen, 1 carries a snapshot, 2 is a refusal and 3
        /// is a leave request.
        /// </summary>
        internal const int FreezeId = 256;
        internal const int AckId = 257;
        internal const int CaptureId = 258;
        internal const int ResumeId = 259;
        /// <summary>
        /// Measured in real seconds, because Time.timeScale is zero while the barrier is up.
        /// BindSession and RequestRemoteExit set the deadline from it.
        /// </summary>
        const float Timeout = 12f;
        /// <summary>
        /// Key under which FreezeLocal sets and ThawLocal clears the input pause and the overlay
        /// block.
        /// </summary>
        const int Blocker = 925259;
        /// <summary>
        /// Reflection handles for SendTCPData. The server one takes a peer id plus a packet; the
        /// client one (next line) takes only the packet.
        /// </summary>
        static readonly MethodInfo ToClient = AccessTools.Method(typeof(ServerSend), "SendTCPData", new Type[] { typeof(int), typeof(Packet) });
        static readonly MethodInfo ToHost = AccessTools.Method(typeof(ClientSend), "SendTCPData", new Type[] { typeof(Packet) });
        /// <summary>
        /// Extra busy predicates ORed into TransactionsPending. RegisterPendingCheck ignores a
        /// delegate that is already present.
        /// </summary>
        static readonly List<Func<bool>> pendingChecks = new List<Func<bool>>();
        static readonly List<Action> drainActions = new List<Action>();
        /// <summary>
        /// Records the last wrapper installed for each packet id, so InstallWrappers can tell its
        /// own wrapper from a handler that replaced it.
        /// </summary>
        static readonly Dictionary<int, Server.PacketHandler> serverWrappers = new Dictionary<int, Server.PacketHandler>();
        static readonly Dictionary<int, LocalClient.PacketHandler> clientWrappers = new Dictionary<int, LocalClient.PacketHandler>();
        /// <summary>
        /// Holds buffered update packets from the capture phase. Enqueue returns false when the
        /// queue refuses more, and the checkpoint then fails.
        /// </summary>
        static readonly SaveReplayQueue deferred = new SaveReplayQueue();
        /// <summary>
        /// Tokens already finished on this side, so late Freeze or leave packets carrying them are
        /// ignored. Remember clears it once it reaches 128 entries.
        /// </summary>
        static readonly HashSet<string> finishedTokens = new HashSet<string>();
        /// <summary>
        /// Host-side snapshots keyed by Steam id, filled from phase-1 acks and passed to the
        /// commit.
        /// </summary>
        static readonly Dictionary<ulong, PlayerRunSave> snapshots = new Dictionary<ulong, PlayerRunSave>();

        /// <summary>
        /// Maps client id to Steam id as they stood when the request started. Tick and ReceiveAck
        /// compare it against the live roster.
        /// </summary>
        static Dictionary<int, ulong> roster;
        static SaveBarrierVotes votes;
        /// <summary>
        /// The current checkpoint id. A non-null value is what Active reports.
        /// </summary>
        static string token;
        static float deadline;
        static float oldTimeScale;
        static GameManager world;
        static ulong host;
        static int generation;
        static int slot;
        /// <summary>
        /// Nesting depth of ApplyNetwork. While it is positive, MutationsBlocked is false, so
        /// network handlers and drains can still run game logic during a freeze.
        /// </summary>
        static int applying;
        static bool automatic;
        static bool outsidePlaying;
        static bool frozen;
        static bool capturing;
        static bool committing;
        static bool frozenAck;
        static Action<bool> completion;
        /// <summary>
        /// Peer-side token of a pending leave request. The host reuses it as the checkpoint token,
        /// so a Resume carrying it completes the request.
        /// </summary>
        static string exitRequest;
        static Action<bool> exitCompletion;
        static int exitClient = -1;
        static bool subscribed;
        /// <summary>
        /// Ensures that refusals not flagged alwaysNotify are logged and shown only once per world.
        /// </summary>
        static bool warned;
        static bool uncertainWarned;
        /// <summary>
        /// Handle of the world scene recorded by BeginWorld, or -1 when none is recorded.
        /// </summary>
        static int scene = -1;

        internal static bool Active => token != null;
        /// <summary>
        /// True while frozen, during late-join sync or during a restore pause, except inside
        /// ApplyNetwork. The gameplay prefix skips frame updates whenever this is true.
        /// </summary>
        internal static bool MutationsBlocked => (frozen || SaveLateJoinGate.Active || RunSaveService.RestoreSimulationPaused) && applying == 0;
        internal static bool Committing => committing;
        internal static void AbortForRosterChange()
        {
            if (Active) Finish(false, "Participant roster changed during checkpoint.");
        }

        // Add long-running systems with RegisterPendingCheck.
        internal static bool TransactionsPending
        {
            // Any single pending subsystem or registered check keeps the barrier from advancing to
            // capture or commit.
            get
            {
                return RainbowChestService.TransactionPending
                    || ArtifactChoiceService.HasPendingOffers
                    || TieredStorage.TransactionPending
                    || FishingSystem.TransactionPending
                    || FishermanTrader.TransactionPending
                    || CommunityWeapons.TransactionPending
                    || pendingChecks.Any(check => check());
            }
        }

        /// <summary>
        /// Contains uses delegate equality, so the same method on the same target is registered
        /// once.
        /// </summary>
        internal static void RegisterPendingCheck(Func<bool> check)
        {
            if (check != null && !pendingChecks.Contains(check)) pendingChecks.Add(check);
        }

        internal static void RegisterDrain(Action drain)
        {
            if (drain != null && !drainActions.Contains(drain)) drainActions.Add(drain);
        }

        /// <summary>
        /// Runs each subsystem's tick inside ApplyNetwork so it passes the mutation block while
        /// frozen. Tick calls this only before capture, letting in-flight transfers finish.
        /// </summary>
        static void DrainTransactions()
        {
            ApplyNetwork(() =>
            {
                RainbowChestService.Tick();
                TieredStorageTransactions.Tick();
                CommunityWeapons.TickPending();
                FishingSystem.Tick();
                foreach (Action drain in drainActions) drain();
            });
        }

        /// <summary>
        /// Lists every server client except the local one that has a player object, keyed by client
        /// id to Steam id. It returns empty when the server client table or the local client is
        /// missing.
        /// </summary>
        internal static Dictionary<int, ulong> CurrentRoster()
        {
            Dictionary<int, ulong> result = new Dictionary<int, ulong>();
            if (Server.clients == null || LocalClient.instance == null) return result;
            foreach (KeyValuePair<int, Client> pair in Server.clients)
            {
                if (pair.Key != LocalClient.instance.myId && pair.Value?.player != null)
                    result.Add(pair.Key, pair.Value.player.steamId.Value);
            }
            return result;
        }

        /// <summary>
        /// Adds the driver once. Without it, neither Tick nor the status overlay ever runs.
        /// </summary>
        internal static void EnsureDriver()
        {
            if (Plugin.Instance != null && Plugin.Instance.GetComponent<SaveCheckpointDriver>() == null)
                Plugin.Instance.gameObject.AddComponent<SaveCheckpointDriver>();
        }

        /// <summary>
        /// Starts a checkpoint on the host. It returns false and calls done(false) when another
        /// barrier or late-join sync is active, an artifact choice is open, restore is unfinished,
        /// or a peer is not ready. Otherwise it binds the session, freezes locally and sends Freeze
        /// to each peer.
        /// </summary>
        internal static bool Request(int requestedSlot, bool isAutomatic, bool allowOutside,
            Action<bool> done, string requestToken = null, int departingClient = -1)
        {
            if (Active || SaveLateJoinGate.Active) { if (done != null) done(false); return false; }
            if (ArtifactChoiceService.HasPendingOffers)
            {
                ReportRefusal("Finish the open artifact choice before saving.", !isAutomatic);
                if (done != null) done(false);
                return false;
            }
            if (RunSaveService.RestoreBlocked || !RunSaveService.PlayerManagersReady())
            {
                ReportRefusal("Restore, player initialization, or disconnected participant recovery is incomplete.", !isAutomatic);
                if (done != null) done(false);
                return false;
            }
            Dictionary<int, ulong> liveRoster = CurrentRoster();
            // Snapshots are stored by Steam id, so every peer needs a nonzero id as well as a
            // finished join or restore.
            if (liveRoster.Any(peer => peer.Value == 0UL || !ParticipantSaves.IsReady(peer.Key)))
            {
                ReportRefusal("Waiting for every participant to finish joining/restoring.", !isAutomatic);
                if (done != null) done(false);
                return false;
            }
            EnsureDriver();
            InstallWrappers();
            // A supplied token comes from a peer's leave request, so that the request and the
            // checkpoint share one id.
            token = requestToken ?? Guid.NewGuid().ToString("N");
            roster = liveRoster;
            votes = new SaveBarrierVotes(liveRoster.Keys);
            snapshots.Clear();
            slot = requestedSlot;
            automatic = isAutomatic;
            outsidePlaying = allowOutside;
            completion = done;
            exitClient = departingClient;
            // Binding the session before freezing and sending means the deadline and session
            // identity exist before any ack can arrive.
            BindSession();
            FreezeLocal();
            try
            {
                // If a send throws, Finish thaws this side and tells every roster peer that the
                // checkpoint failed.
                foreach (int peer in liveRoster.Keys) SendControl(peer, FreezeId);
                // When the votes already report everyone frozen, capture is attempted immediately
                // instead of waiting for Tick.
                if (votes.AllFrozen) BeginCapture();
                return true;
            }
            catch (Exception ex)
            {
                Finish(false, "Could not start checkpoint: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Captures what SameSession later compares against: the world object, the save session
        /// generation and the server host id. It also starts the timeout.
        /// </summary>
        static void BindSession()
        {
            world = GameManager.instance;
            generation = RunSaveService.SessionGeneration;
            host = LocalClient.instance != null ? LocalClient.instance.serverHost.Value : 0UL;
            deadline = Time.realtimeSinceStartup + Timeout;
        }

        /// <summary>
        /// Becomes false after a world change, a generation change, a lost local client or a
        /// different host. Tick then abandons the barrier through ResetBarrier rather than Finish.
        /// </summary>
        static bool SameSession => world != null && world == GameManager.instance
            && generation == RunSaveService.SessionGeneration && LocalClient.instance != null
            && host == LocalClient.instance.serverHost.Value;

        /// <summary>
        /// Does nothing if already frozen. It saves the current time scale before zeroing it, so
        /// ThawLocal restores exactly that value.
        /// </summary>
        static void FreezeLocal()
        {
            if (frozen) return;
            oldTimeScale = Time.timeScale;
            frozen = true;
            TieredStorage.CheckpointFrozen = true;
            Time.timeScale = 0f;
            SaveUiInputPause.SetPaused(Blocker, true);
            UiOverlayInputBlocker.SetBlocked(Blocker, true);
        }

        static void ThawLocal()
        {
            if (!frozen) return;
            frozen = false;
            TieredStorage.CheckpointFrozen = false;
            Time.timeScale = oldTimeScale;
            SaveUiInputPause.SetPaused(Blocker, false);
            UiOverlayInputBlocker.SetBlocked(Blocker, false);
        }

        /// <summary>
        /// A control packet body is just the token, which ReadToken validates on the receiving
        /// side.
        /// </summary>
        static void SendControl(int peer, int id)
        {
            using (Packet packet = new Packet(id))
            {
                packet.Write(token);
                ToClient.Invoke(null, new object[] { peer, packet });
            }
        }

        /// <summary>
        /// Body layout is token, phase, then payload. ReceiveAck reads it back in that order and
        /// rejects any trailing bytes.
        /// </summary>
        static void SendAck(string value, int phase, string payload = "")
        {
            using (Packet packet = new Packet(AckId))
            {
                packet.Write(value);
                packet.Write(phase);
                packet.Write(payload);
                ToHost.Invoke(null, new object[] { packet });
            }
        }

        /// <summary>
        /// Rejects a body of fewer than 4 or more than 70000 unread bytes before reading. It then
        /// requires a 32-character string in the GUID "N" format, which is the form
        /// Guid.NewGuid().ToString("N") produces.
        /// </summary>
        static string ReadToken(Packet packet)
        {
            if (packet.UnreadLength() < 4 || packet.UnreadLength() > 70000)
                throw new System.IO.InvalidDataException("Checkpoint packet size.");
            string value = packet.ReadString();
            if (value.Length != 32 || !Guid.TryParseExact(value, "N", out _))
                throw new System.IO.InvalidDataException("Checkpoint token.");
            return value;
        }

        /// <summary>
        /// Peer side, ignored on the host. Finished tokens are dropped, a different active token or
        /// an unready peer gets a phase-2 refusal, and otherwise the peer adopts the token and
        /// freezes. The phase-0 ack goes out now if nothing is pending; otherwise Tick sends it
        /// later.
        /// </summary>
        internal static void ReceiveFreeze(Packet packet)
        {
            if (LocalClient.serverOwner) return;
            string incoming = null;
            try
            {
                incoming = ReadToken(packet);
                if (finishedTokens.Contains(incoming)) return;
                if (Active) { if (token != incoming) SendAck(incoming, 2, "Another checkpoint is active."); return; }
                if (!ParticipantSaves.LocalReady || SaveLateJoinGate.Active || !RunSaveService.PlayerManagersReady())
                { SendAck(incoming, 2, "Participant is busy or restoring."); return; }
                EnsureDriver();
                InstallWrappers();
                token = incoming;
                BindSession();
                FreezeLocal();
                if (!TransactionsPending) { SendAck(token, 0); frozenAck = true; }
            }
            catch (Exception ex)
            {
                // The refusal is best-effort. Finish acts only if the token had already been
                // adopted.
                if (incoming != null) { try { SendAck(incoming, 2, ex.Message); } catch { } }
                Finish(false, "Could not freeze participant.");
            }
        }

        /// <summary>
        /// Host side. Phase 3 starts a checkpoint for a leaving peer. Phases 0 to 2 count only for
        /// the current token, and only from a peer whose Steam id still matches.
        /// </summary>
        internal static void ReceiveAck(int from, Packet packet)
        {
            if (!LocalClient.serverOwner) return;
            try
            {
                string incoming = ReadToken(packet);
                int phase = packet.ReadInt();
                string payload = packet.ReadString();
                // A malformed packet throws here, and the catch fails any active checkpoint.
                if (packet.UnreadLength() != 0) throw new System.IO.InvalidDataException("Trailing checkpoint data.");
                // For a leave request: if saves are disabled or a save is already pending, the
                // peer is told to proceed. Otherwise an automatic checkpoint starts under the
                // peer's own token, with that peer marked as departing.
                if (phase == 3)
                {
                    if (finishedTokens.Contains(incoming)) return;
                    if (!Plugin.Settings.EnableRunSaves.Value || RunSaveService.Pending != null)
                    { SendResult(from, incoming, true, ""); return; }
                    if (!ParticipantSaves.IsReady(from))
                    { SendResult(from, incoming, false, "Participant has not finished joining; try leaving again."); return; }
                    if (!Request(Plugin.Settings.ActiveSaveSlot.Value, true, true, null, incoming, from))
                        SendResult(from, incoming, false, "Checkpoint busy or not ready; try leaving again.");
                    return;
                }
                // Example: roster {2:A}, with client 2 now reporting Steam id B. That ack is
                // ignored, and Tick's own roster check then fails the checkpoint.
                if (incoming != token || !SameSession || roster == null
                    || !roster.TryGetValue(from, out ulong expected)
                    || !CurrentRoster().TryGetValue(from, out ulong actual) || expected != actual) return;
                if (phase == 2) { Finish(false, "A participant refused the checkpoint."); return; }
                // Freeze votes count only before capture. A snapshot counts once per peer, and
                // only after decoding and preflight succeed; an exception there fails the
                // checkpoint.
                if (phase == 0 && !capturing) votes.Freeze(from);
                else if (phase == 1 && capturing && !votes.HasSnapshot(from))
                {
                    PlayerRunSave snapshot = ParticipantSaves.Decode(payload);
                    RunSaveService.PreflightPlayer(snapshot);
                    // Keyed by the Steam id recorded at request time, not by client id, which is
                    // what the commit expects.
                    snapshots[expected] = snapshot;
                    votes.Snapshot(from);
                }
            }
            catch (Exception ex)
            { if (Active) Finish(false, "Invalid checkpoint response: " + ex.Message); }
        }

        /// <summary>
        /// Does nothing while the host's own transactions are pending, and Tick retries every
        /// frame. Setting capturing before sending makes the host's packet wrappers start buffering
        /// updates.
        /// </summary>
        static void BeginCapture()
        {
            if (TransactionsPending) return;
            capturing = true;
            foreach (int peer in roster.Keys) SendControl(peer, CaptureId);
        }

        /// <summary>
        /// Peer side. It captures and preflights the local player and returns the encoded snapshot
        /// as a phase-1 ack, or a phase-2 refusal if anything throws.
        /// </summary>
        internal static void ReceiveCapture(Packet packet)
        {
            if (LocalClient.serverOwner) return;
            try
            {
                // The capturing check stops a repeated Capture packet from producing a second
                // snapshot.
                if (ReadToken(packet) != token || !SameSession || !frozen || capturing) return;
                if (TransactionsPending) { SendAck(token, 2, "Unsettled reward or container transfer."); return; }
                PlayerRunSave snapshot = new PlayerRunSave();
                RunSaveService.CapturePlayer(snapshot);
                RunSaveService.PreflightPlayer(snapshot);
                // From here on, this peer's client wrappers buffer incoming updates until Finish
                // replays them.
                capturing = true;
                SendAck(token, 1, ParticipantSaves.Encode(snapshot));
            }
            catch (Exception ex) { try { if (token != null) SendAck(token, 2, ex.Message); } catch { } }
        }

        /// <summary>
        /// Body layout is token, success flag, then reason, with null sent as an empty string.
        /// </summary>
        static void SendResult(int peer, string value, bool success, string reason)
        {
            using (Packet packet = new Packet(ResumeId))
            {
                packet.Write(value);
                packet.Write(success);
                packet.Write(reason ?? "");
                ToClient.Invoke(null, new object[] { peer, packet });
            }
        }

        /// <summary>
        /// Peer side. A matching checkpoint token finishes the checkpoint. Otherwise, a matching
        /// leave token completes a leave request that never became a local checkpoint.
        /// </summary>
        internal static void ReceiveResume(Packet packet)
        {
            if (LocalClient.serverOwner) return;
            try
            {
                string incoming = ReadToken(packet);
                bool success = packet.ReadBool();
                string reason = packet.ReadString();
                if (incoming == token) Finish(success, reason);
                else if (incoming == exitRequest) CompleteExit(success);
            }
            catch { if (Active) Finish(false, "Invalid checkpoint result."); }
        }

        /// <summary>
        /// Per-frame step. It checks session, timeout, drain and the delayed peer ack in that
        /// order. On the host it then verifies the roster, advances freeze to capture, and commits
        /// once every snapshot has arrived.
        /// </summary>
        internal static void Tick()
        {
            if (!Active)
            {
                // With no barrier active, a pending leave request still times out against the
                // deadline set by RequestRemoteExit.
                if (exitRequest != null && Time.realtimeSinceStartup > deadline) CompleteExit(false);
                return;
            }
            if (!SameSession) { ResetBarrier(); return; }
            if (Time.realtimeSinceStartup > deadline) { Finish(false, "Checkpoint timed out; previous save preserved."); return; }
            // Drains only before capture, so that nothing changes state after snapshots are taken.
            if (!capturing)
            {
                try { DrainTransactions(); }
                catch (Exception ex) { Finish(false, "Transaction drain failed: " + ex.Message); return; }
            }
            if (!LocalClient.serverOwner)
            {
                // Peers send their freeze ack as soon as pending transactions settle, exactly once
                // per checkpoint, tracked by frozenAck.
                if (!frozenAck && !TransactionsPending) { SendAck(token, 0); frozenAck = true; }
                return;
            }
            try
            {
                Dictionary<int, ulong> current = CurrentRoster();
                // Example: roster {2:A, 3:B} against live {2:A, 3:C} fails on Steam id; against
                // live {2:A} it fails on count.
                if (current.Count != roster.Count || roster.Any(pair =>
                    !current.TryGetValue(pair.Key, out ulong steam) || steam != pair.Value))
                { Finish(false, "Participant roster changed during checkpoint."); return; }
                if (!capturing && votes.AllFrozen) BeginCapture();
                if (!Active || !capturing || !votes.AllSnapshots) return;
                // Transactions and restore state are rechecked right before the write, since they
                // can change after capture began.
                if (!CanCommit(RunSaveService.RestoreBlocked, out string precheckReason))
                { Finish(false, precheckReason); return; }
                // Committing is exposed while the write runs, and the finally resets it even if
                // the write throws.
                committing = true;
                bool ok;
                try { ok = RunSaveService.CommitCheckpoint(slot, automatic, outsidePlaying, snapshots); }
                finally { committing = false; }
                if (ok)
                {
                    // Participant snapshots are committed only after a successful world write. The
                    // departing peer, if any, is then recorded as an expected departure.
                    ParticipantSaves.Commit(snapshots);
                    if (exitClient >= 0) ParticipantSaves.ExpectDeparture(exitClient);
                }
                Finish(ok, ok ? "" : "Checkpoint write failed; previous save preserved.");
            }
            catch (Exception ex) { Finish(false, "Checkpoint failed: " + ex.Message); }
        }

        /// <summary>
        /// Peer side. It sends a phase-3 ack with a fresh token and waits for a Resume carrying
        /// that token, or for the timeout. It fails immediately if a checkpoint or another leave
        /// request is active.
        /// </summary>
        internal static void RequestRemoteExit(Action<bool> done)
        {
            if (Active || exitRequest != null) { done(false); return; }
            EnsureDriver();
            exitRequest = Guid.NewGuid().ToString("N");
            exitCompletion = done;
            deadline = Time.realtimeSinceStartup + Timeout;
            try { SendAck(exitRequest, 3); } catch { CompleteExit(false); }
        }

        /// <summary>
        /// State is cleared before the callback runs, so the callback can start a new request
        /// without seeing the old one.
        /// </summary>
        static void CompleteExit(bool success)
        {
            Action<bool> done = exitCompletion;
            exitRequest = null;
            exitCompletion = null;
            done?.Invoke(success);
        }

        /// <summary>
        /// Ends the checkpoint. It notifies peers, remembers the token, replays or drops buffered
        /// updates and then thaws. Finally it clears the barrier state, reports any failure and
        /// invokes the callbacks.
        /// </summary>
        static void Finish(bool success, string reason)
        {
            if (!Active) return;
            string finished = token;
            // The session is sampled before anything resets, because replay and the reported
            // result both depend on it.
            bool sameWorld = SameSession;
            Action<bool> done = completion;
            completion = null;
            // On the host every roster peer is told the outcome, and a send failure for one peer
            // does not skip the others.
            if (LocalClient.serverOwner && roster != null)
                foreach (int peer in roster.Keys) { try { SendResult(peer, finished, success, reason); } catch { } }
            token = null;
            capturing = false;
            committing = false;
            frozenAck = false;
            Remember(finished);
            try
            {
                // Replay runs while the time scale is still zero but inside ApplyNetwork, so
                // handlers work. Updates from a different world are discarded rather than
                // replayed.
                if (sameWorld) deferred.Replay(); else deferred.Clear();
            }
            catch (Exception ex)
            {
                // A failed replay leaves the live state out of step with the checkpoint, so the
                // checkpoint is invalidated and the result turned into failure.
                RunSaveService.InvalidateLiveCheckpoint("Checkpoint update replay failed: " + ex.Message);
                success = false;
                reason = "Live update replay failed; reload the last verified checkpoint.";
                deferred.Clear();
            }
            finally { ThawLocal(); }
            snapshots.Clear();
            roster = null;
            votes = null;
            exitClient = -1;
            if (!success && sameWorld) ReportRefusal(reason, true);
            // Success is reported only when the same world is still loaded.
            done?.Invoke(success && sameWorld);
            if (finished == exitRequest) CompleteExit(success && sameWorld);
        }

        /// <summary>
        /// Clearing the whole set at 128 entries keeps it bounded, at the cost of forgetting older
        /// tokens.
        /// </summary>
        static void Remember(string value)
        {
            if (finishedTokens.Count >= 128) finishedTokens.Clear();
            finishedTokens.Add(value);
        }

        /// <summary>
        /// Abandons the barrier without notifying peers, and drops buffered updates instead of
        /// replaying them. It is used on session change and at world start.
        /// </summary>
        internal static void ResetBarrier()
        {
            Action<bool> done = completion;
            completion = null;
            if (token != null) Remember(token);
            token = null;
            frozenAck = committing = capturing = false;
            deferred.Clear();
            snapshots.Clear();
            roster = null;
            votes = null;
            ThawLocal();
            done?.Invoke(false);
            if (exitRequest != null) CompleteExit(false);
        }

        /// <summary>
        /// A counter rather than a flag, so nested calls keep mutations allowed until the outermost
        /// call returns. The finally keeps it balanced even when the action throws.
        /// </summary>
        internal static void ApplyNetwork(Action action)
        {
            applying++;
            try { action(); }
            finally { applying--; }
        }

        /// <summary>
        /// Copies the packet's unread bytes for later replay. It rejects a length above 4194304
        /// bytes and returns an empty array when nothing is left.
        /// </summary>
        internal static byte[] Remaining(Packet packet)
        {
            int length = packet.UnreadLength();
            if (length < 0 || length > 4194304) throw new System.IO.InvalidDataException("Buffered packet size.");
            return length == 0 ? Array.Empty<byte>() : packet.ReadBytes(length, false);
        }

        /// <summary>
        /// Wraps every server handler except Ack, and every client handler except Freeze, Capture
        /// and Resume, so control traffic is never buffered. A handler already equal to its stored
        /// wrapper is skipped, so repeated calls do not stack wrappers.
        /// </summary>
        internal static void InstallWrappers()
        {
            if (Server.PacketHandlers != null)
            {
                foreach (KeyValuePair<int, Server.PacketHandler> pair in Server.PacketHandlers.ToArray())
                {
                    if (pair.Key == AckId || (serverWrappers.TryGetValue(pair.Key, out Server.PacketHandler wrapped) && wrapped == pair.Value)) continue;
                    Server.PacketHandler original = pair.Value;
                    Server.PacketHandler gate = (from, packet) =>
                    {
                        // Only the host buffers server-side updates, and only during capture. A
                        // refused enqueue fails the checkpoint.
                        if (LocalClient.serverOwner && Active && capturing)
                        {
                            byte[] buffered = Remaining(packet);
                            // Replay rebuilds a packet from the copied bytes and runs the original
                            // handler inside ApplyNetwork, so it passes the mutation block.
                            if (deferred.Enqueue(buffered, data => { using (Packet replay = new Packet(data)) { ApplyNetwork(() => original(from, replay)); } }))
                                return;
                            Finish(false, "Checkpoint update buffer limit exceeded.");
                        }
                        ApplyNetwork(() => original(from, packet));
                    };
                    serverWrappers[pair.Key] = gate;
                    Server.PacketHandlers[pair.Key] = gate;
                }
            }
            if (LocalClient.packetHandlers != null)
            {
                foreach (KeyValuePair<int, LocalClient.PacketHandler> pair in LocalClient.packetHandlers.ToArray())
                {
                    if (pair.Key == FreezeId || pair.Key == CaptureId || pair.Key == ResumeId
                        || (clientWrappers.TryGetValue(pair.Key, out LocalClient.PacketHandler wrapped) && wrapped == pair.Value)) continue;
                    LocalClient.PacketHandler original = pair.Value;
                    LocalClient.PacketHandler gate = packet =>
                    {
                        // The late-join gate gets the first chance to hold the packet, before the
                        // checkpoint buffer.
                        if (SaveLateJoinGate.TryQueue(original, packet)) return;
                        // Peers buffer client-side updates only after they have taken their own
                        // snapshot.
                        if (!LocalClient.serverOwner && Active && capturing)
                        {
                            byte[] buffered = Remaining(packet);
                            if (deferred.Enqueue(buffered, data => { using (Packet replay = new Packet(data)) { ApplyNetwork(() => original(replay)); } }))
                                return;
                            Finish(false, "Checkpoint update buffer limit exceeded.");
                        }
                        ApplyNetwork(() => original(packet));
                    };
                    clientWrappers[pair.Key] = gate;
                    LocalClient.packetHandlers[pair.Key] = gate;
                }
            }
        }

        /// <summary>
        /// Called when a world starts. It clears any barrier, resets the one-time warnings, records
        /// the scene handle and subscribes to scene unloads only once.
        /// </summary>
        internal static void BeginWorld()
        {
            ResetBarrier();
            warned = uncertainWarned = false;
            scene = GameManager.instance != null ? GameManager.instance.gameObject.scene.handle : -1;
            if (!subscribed) { UnityEngine.SceneManagement.SceneManager.sceneUnloaded += SceneUnloaded; subscribed = true; }
            EnsureDriver();
        }

        /// <summary>
        /// Ends the save session only when the scene recorded by BeginWorld unloads.
        /// </summary>
        static void SceneUnloaded(UnityEngine.SceneManagement.Scene unloaded)
        {
            if (unloaded.handle != scene) return;
            scene = -1;
            RunSaveService.EndSession();
        }

        /// <summary>
        /// Restore state is checked before transactions, and the reason is null only when both are
        /// clear. An uncertain participant departure does not block the save; it only logs a
        /// warning once per world.
        /// </summary>
        internal static bool CanCommit(bool restoring, out string reason)
        {
            bool transactions = TransactionsPending;
            reason = restoring ? "A restore is pending, failed, or still applying."
                : transactions ? "A chest payment/reward transaction or artifact choice is still pending." : null;
            if (reason == null && ParticipantSaves.HasUncertainDepartures && !uncertainWarned)
            {
                uncertainWarned = true;
                Plugin.Log.LogWarning("Saving with an unverified participant departure; their last committed snapshot is kept.");
            }
            return reason == null;
        }
        /// <summary>
        /// Request passes !isAutomatic, so manual refusals always notify. Automatic ones notify
        /// only until the first refusal in a world sets warned.
        /// </summary>
        internal static void ReportRefusal(string reason, bool alwaysNotify)
        {
            if (!warned || alwaysNotify)
            {
                Plugin.Log.LogWarning("Checkpoint refused: " + reason);
                ReforgedRuntime.Instance?.Notify("Not saved: " + reason, 8f);
            }
            warned = true;
        }
    }

    /// <summary>
    /// Draws a status box while a checkpoint or late-join sync is active, and advances the
    /// checkpoint every frame.
    /// </summary>
    internal sealed class SaveCheckpointDriver : MonoBehaviour
    {
        GUIStyle statusStyle;
        void OnGUI()
        {
            if (!SaveCheckpointSafety.Active && !SaveLateJoinGate.Active) return;
            ReforgedGuiTheme.Ensure();
            if (statusStyle == null)
                statusStyle = new GUIStyle(ReforgedGuiTheme.Centered) { wordWrap = true, fontSize = 16 };
            // Example: a 1920-pixel-wide screen gives a 440-pixel box, and a 100-pixel screen
            // gives the 120 minimum.
            float width = Mathf.Min(440f, Mathf.Max(120f, Screen.width - 24f));
            Rect box = new Rect((Screen.width - width) * 0.5f, 20f, width, 74f);
            GUI.Box(box, GUIContent.none, ReforgedGuiTheme.Window);
            // The message is picked by language code "ko" and by whether late-join sync or a
            // checkpoint is running.
            string text = LocalizationService.CurrentCode == "ko"
                ? SaveLateJoinGate.Active ? "월드 동기화 중…" : "저장 중… 플레이어 응답을 기다리고 있습니다."
                : SaveLateJoinGate.Active ? "Synchronizing world…" : "Saving… waiting for player acknowledgements.";
            GUI.Label(new Rect(box.x + 12f, box.y + 8f, box.width - 24f, box.height - 16f),
                text, statusStyle);
        }

        void Update()
        {
            if (SaveCheckpointSafety.Active || SaveLateJoinGate.Active)
            {
                // During a barrier or sync, this keeps queued network work on the main thread
                // moving; the gameplay prefix excludes these two thread managers by name.
                ThreadManagerServer.UpdateMain();
                ThreadManagerClient.UpdateMain();
            }
            SaveCheckpointSafety.Tick();
        }
    }

    [HarmonyPatch(typeof(Server), nameof(Server.InitializeServerPackets))]
    internal static class SaveCheckpointServerPackets
    {
        /// <summary>
        /// Registers the Ack handler after the game fills its server packet table, so the entry
        /// survives that initialization.
        /// </summary>
        static void Postfix() => Server.PacketHandlers[SaveCheckpointSafety.AckId] = SaveCheckpointSafety.ReceiveAck;
    }

    [HarmonyPatch(typeof(LocalClient), nameof(LocalClient.InitializeClientData))]
    internal static class SaveCheckpointClientPackets
    {
        /// <summary>
        /// Registers the three host-to-peer control handlers after the client table is built.
        /// InstallWrappers leaves these ids unwrapped.
        /// </summary>
        static void Postfix()
        {
            LocalClient.packetHandlers[SaveCheckpointSafety.FreezeId] = SaveCheckpointSafety.ReceiveFreeze;
            LocalClient.packetHandlers[SaveCheckpointSafety.CaptureId] = SaveCheckpointSafety.ReceiveCapture;
            LocalClient.packetHandlers[SaveCheckpointSafety.ResumeId] = SaveCheckpointSafety.ReceiveResume;
        }
    }

    // Do not gate the RPC pipeline itself: the barrier and late-join protocol must
    // continue to move.  Block only simulation movement/cooldown/regeneration updates.
    [HarmonyPatch]
    internal static class SaveCheckpointGameplayUpdates
    {
        /// <summary>
        /// Yields the declared, parameterless void Update, FixedUpdate, LateUpdate and OnGUI of
        /// each MonoBehaviour in the game and plugin assemblies. It excludes the Steam networking
        /// types, the driver and the two thread managers, so those keep running during the barrier.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Assembly assembly in new Assembly[] { typeof(GameManager).Assembly, typeof(Plugin).Assembly })
                foreach (Type type in assembly.GetTypes())
                {
                    if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type == typeof(SteamPacketManager)
                        || type == typeof(SteamManager) || type == typeof(SaveCheckpointDriver)
                        || type.Name == "ThreadManagerClient" || type.Name == "ThreadManagerServer") continue;
                    foreach (string name in new[] { "Update", "FixedUpdate", "LateUpdate", "OnGUI" })
                    {
                        MethodInfo method = type.GetMethod(name,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, Type.EmptyTypes, null);
                        if (method != null && method.ReturnType == typeof(void) && !method.IsAbstract) yield return method;
                    }
                }
        }
        /// <summary>
        /// Runs before other prefixes. Returning false skips the original frame method while
        /// mutations are blocked.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix() => !SaveCheckpointSafety.MutationsBlocked;
    }

    /// <summary>
    /// Looks up saved player records by Steam id across the participant list and the top-level host
    /// entry.
    /// </summary>
    internal static class SavePlayerIdentity
    {
        /// <summary>
        /// Participants are indexed first. A top-level entry with the same Steam id then overwrites
        /// theirs, and entries with a zero id or no player are skipped.
        /// </summary>
        internal static Dictionary<ulong, PlayerRunSave> Index(RunSaveData save)
        {
            Dictionary<ulong, PlayerRunSave> index = new Dictionary<ulong, PlayerRunSave>();
            foreach (ParticipantSave participant in save.Participants ?? new List<ParticipantSave>())
                if (participant != null && participant.SteamId != 0UL && participant.Player != null)
                    index[participant.SteamId] = participant.Player;
            if (save.SteamId != 0UL && save.Player != null) index[save.SteamId] = save.Player;
            return index;
        }

        /// <summary>
        /// Returns null when the local Steam id has no saved record, and throws when either the
        /// local or the saved host id is zero.
        /// </summary>
        internal static PlayerRunSave Select(RunSaveData save, ulong localIdentity)
        {
            if (localIdentity == 0UL) throw new InvalidOperationException("Cannot restore a character without a Steam identity.");
            // Older one-player saves had no SteamId.  Never apply that value to a
            // later account and never fall back to another player's exact match.
            if (save.SteamId == 0UL) throw new InvalidOperationException("Saved host identity is missing; refusing to assign its character to another account.");
            Index(save).TryGetValue(localIdentity, out PlayerRunSave local);
            return local;
        }
    }
}
