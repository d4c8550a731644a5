/*
 * Checks a save snapshot against the installed content and the running world, and throws
 * InvalidDataException on the first mismatch, so a caller can stop before it clears any live
 * state. World drives the pass: it checks the format and generation signatures, the clock and the
 * map size, and can also check the players through Player. It then walks buildings, world
 * containers and dropped items, and each stack goes through Stack and Require. The only change it
 * makes to the save is clamping each checked player's pending coins. SaveRegressionTests runs
 * world-free checks of the barrier votes, the replay queue, player identity selection and the coin
 * XML round trip, and reports how many checks passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MuckReforged
{
    // Validation before save managers start destructive clears.
    internal static class SaveContentPreflight
    {
        /// <summary>
        /// Equal to int.MaxValue, so NormalizePendingCoins only needs a lower bound: no int can
        /// exceed this ceiling.
        /// </summary>
        internal const int MaxPendingCoins = int.MaxValue;

        /// <summary>
        /// Negative amounts become 0 and every other value is kept, for example -1 gives 0 and 1234
        /// stays 1234.
        /// </summary>
        internal static int NormalizePendingCoins(int amount) =>
            Math.Max(0, amount);

        /// <summary>
        /// Rejects NaN and both infinities, which is what the position, player stat and clock
        /// checks rely on.
        /// </summary>
        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// A null vector is rejected the same way as a non-finite component.
        /// </summary>
        private static void Position(Vec3 value)
        {
            if (value == null || !Finite(value.X) || !Finite(value.Y) || !Finite(value.Z))
                throw new InvalidDataException("Saved position is invalid.");
        }

        /// <summary>
        /// Resolution is delegated to RunSaveService.TryResolveStack; the error names the item by
        /// ItemName, falls back to ItemId, and uses "null" when the stack itself is null.
        /// </summary>
        internal static InventoryItem Require(ItemStackSave stack)
        {
            if (!RunSaveService.TryResolveStack(stack, out var item))
                throw new InvalidDataException(
                    "Missing saved content: " + (stack?.ItemName ?? stack?.ItemId.ToString() ?? "null"));
            return item;
        }

        /// <summary>
        /// Validates one stack's amount and fuel against the resolved item definition.
        /// </summary>
        private static void Stack(ItemStackSave stack)
        {
            var item = Require(stack);
            // Non-stackable items cap at 1, and a stackable item with max 0 or below is still
            // treated as 1. For example, max 64 allows amounts from 1 to 64.
            int max = item.stackable ? Math.Max(1, item.max) : 1;
            if (stack.Amount < 1 || stack.Amount > max)
                throw new InvalidDataException(
                    "Saved stack exceeds the installed item's capacity: " + item.name);
            // FuelUses of -1 passes for any item, and anything below -1 fails. A value of 0 or
            // more needs the item to have fuel and must not exceed max(1, maxUses), so an item
            // with maxUses 0 still accepts 0 or 1.
            if (stack.FuelUses < -1 || (stack.FuelUses >= 0 &&
                (item.fuel == null || stack.FuelUses > Math.Max(1, item.fuel.maxUses))))
                throw new InvalidDataException(
                    "Saved fuel state does not match the installed item: " + item.name);
        }

        /// <summary>
        /// Every collection must be present, even when empty; only MouseItem may be null.
        /// </summary>
        internal static void Player(PlayerRunSave player)
        {
            if (player == null || player.Inventory == null || player.Powerups == null ||
                player.MythicalPowerups == null || player.Armor == null)
                throw new InvalidDataException("Incomplete saved player.");
            Position(player.Position);
            if (!Finite(player.Hp) || !Finite(player.Shield) ||
                !Finite(player.Stamina) || !Finite(player.Hunger))
                throw new InvalidDataException("Invalid saved player stats.");

            var slots = new HashSet<int>();
            // With no InventoryUI the cell count is 0, so an empty inventory still passes but any
            // saved stack fails the range check.
            int cellCount = InventoryUI.Instance?.allCells?.Length ?? 0;
            foreach (var stack in player.Inventory)
            {
                Stack(stack);
                // HashSet.Add returns false for a repeated cell, so two stacks in one slot are
                // rejected together with out-of-range cells.
                if (stack.Cell < 0 || stack.Cell >= cellCount || !slots.Add(stack.Cell))
                    throw new InvalidDataException(
                        "Saved inventory slots do not match the installed inventory.");
            }
            if (player.MouseItem != null) Stack(player.MouseItem);
            if (player.Armor.Count > 4)
                throw new InvalidDataException("Invalid saved armor slots.");
            // Negative ids are skipped without a lookup; any other id must resolve to an item that
            // reports IsArmour.
            foreach (int id in player.Armor)
                if (id >= 0 && (!ItemManager.Instance.allItems.TryGetValue(id, out var armor) ||
                    !armor.IsArmour()))
                    throw new InvalidDataException("Missing saved armor: " + id);
            // The list index is the powerup id. The loop runs to the longer list, and an id with a
            // nonzero count in either list must exist. For example, Powerups [0, 2] with an empty
            // mythical list requires powerup 1.
            for (int i = 0; i < Math.Max(
                    player.Powerups.Count, player.MythicalPowerups.Count); i++)
            {
                if (((i < player.Powerups.Count && player.Powerups[i] != 0) ||
                    (i < player.MythicalPowerups.Count && player.MythicalPowerups[i] != 0)) &&
                    !ItemManager.Instance.allPowerups.ContainsKey(i))
                    throw new InvalidDataException("Missing saved powerup: " + i);
            }
            // Runs after every check has passed, so the save is modified only when the player is
            // accepted.
            player.PendingContractCoins =
                NormalizePendingCoins(player.PendingContractCoins);
        }

        internal static void World(RunSaveData save, bool includePlayers)
        {
            // Snapshots newer than format 8 are refused outright.
            if (save == null || save.FormatVersion > 8 || save.Builds == null ||
                save.WorldItems == null || save.RemovedResourceIds == null)
                throw new InvalidDataException("Incomplete or unsupported world snapshot.");
            // From format 8 on, the stored generation settings must be valid and must reproduce
            // the saved signature exactly.
            if (save.FormatVersion >= 8)
            {
                if (save.Generation == null || !save.Generation.IsValid() ||
                    save.GenerationSignature != save.Generation.Signature())
                    throw new InvalidDataException(
                        "Invalid world generation configuration or signature.");
            }
            // Saves without settings fall back to Legacy, and then, like any other save, must
            // match the generator that is running now.
            var generation = save.Generation ?? WorldGenerationSettings.Legacy();
            if (generation.GeneratorVersion !=
                    WorldGenerationRuntime.Active.GeneratorVersion ||
                generation.Signature() != WorldGenerationRuntime.Active.Signature())
                throw new InvalidDataException(
                    "Generated world settings do not match the saved world.");
            // The biome and cave layout signature is compared only for generator version 1 and
            // later.
            if (generation.GeneratorVersion >= 1 &&
                save.GenerationLayoutSignature != WorldGenerationIdentity.Current())
                throw new InvalidDataException(
                    "Generated biome/cave layout does not match the saved world.");
            if (!Finite(save.DayTime) || !Finite(save.TotalTime))
                throw new InvalidDataException("Invalid saved clock.");
            // A MapSize below 2 skips the terrain size comparison.
            if (save.MapSize >= 2 && save.MapSize != MapGenerator.mapChunkSize)
                throw new InvalidDataException(
                    "Generated terrain size does not match the saved world.");
            // Checks the main player and then each participant; a null participant list counts as
            // empty, and a SteamId of 0 is treated as a missing identity.
            if (includePlayers)
            {
                Player(save.Player);
                foreach (var participant in save.Participants ?? new List<ParticipantSave>())
                {
                    if (participant == null || participant.SteamId == 0)
                        throw new InvalidDataException("Invalid participant identity.");
                    Player(participant.Player);
                }
            }
            // Building ObjectIds collected here are also used later to keep world containers from
            // claiming the same id.
            var builds = new HashSet<int>();
            var removed = new HashSet<int>(save.RemovedResourceIds);
            foreach (var build in save.Builds)
            {
                if (build == null || build.Chest == null || !builds.Add(build.ObjectId))
                    throw new InvalidDataException("Invalid/duplicate saved building.");
                // Only the id and name are filled in, so this resolves the item without checking
                // an amount.
                var item = Require(new ItemStackSave
                {
                    ItemId = build.ItemId,
                    ItemName = build.ItemName
                });
                // The item must be buildable, and its prefab must exist and carry a Hitable.
                if (!item.buildable || item.prefab == null || item.prefab.GetComponent<Hitable>() == null)
                    throw new InvalidDataException(
                        "Saved building prefab is unavailable: " + item.name);
                Position(build.Position);
                // An id already used by a generated resource is accepted only when it is a
                // registered build or was recorded as removed.
                if (ResourceManager.Instance.list.ContainsKey(build.ObjectId) &&
                    !ResourceManager.Instance.builds.ContainsKey(build.ObjectId) &&
                    !removed.Contains(build.ObjectId))
                    throw new InvalidDataException(
                        "Saved building collides with generated resource IDs.");
                // Inactive children are searched too; a prefab without a Chest may still be saved
                // with an empty chest list, but any stack in it fails.
                var chest = item.prefab.GetComponentInChildren<Chest>(true);
                var slots = new HashSet<int>();
                foreach (var stack in build.Chest)
                {
                    Stack(stack);
                    if (chest == null || stack.Cell < 0 ||
                        stack.Cell >= chest.chestSize || !slots.Add(stack.Cell))
                        throw new InvalidDataException(
                            "Saved container capacity/content does not match: " + item.name);
                }
            }
            // Built and world containers share ObjectId ownership.
            var drops = new HashSet<int>();
            // Duplicate container ids fail here, and so does an id already owned by a building.
            var worldContainers = new HashSet<int>();
            foreach (var container in save.Containers ??
                new List<ContainerRunSave>())
            {
                // The container must still exist in ChestManager with the same capacity it was
                // saved with.
                if (container == null || container.Items == null ||
                    !worldContainers.Add(container.ObjectId) ||
                    builds.Contains(container.ObjectId) ||
                    ChestManager.Instance?.chests == null ||
                    !ChestManager.Instance.chests.TryGetValue(
                        container.ObjectId, out var installed) ||
                    installed == null || installed.chestSize != container.Capacity)
                    throw new InvalidDataException(
                        "Saved world container is unavailable or changed.");
                Position(container.Position);
                // Allows up to 12 units of drift between the saved position and the installed
                // chest's position.
                if (Vector3.Distance(installed.transform.position,
                    container.Position.ToVector3()) > 12f)
                    throw new InvalidDataException(
                        "Saved world container location does not match.");
                var slots = new HashSet<int>();
                foreach (var stack in container.Items)
                {
                    Stack(stack);
                    if (stack.Cell < 0 || stack.Cell >= container.Capacity ||
                        !slots.Add(stack.Cell))
                        throw new InvalidDataException(
                            "Saved world container slots are invalid.");
                }
            }
            // Powerup drops only need a known PowerupId. Item drops are rebuilt as a stack, so
            // their amount and fuel go through the full Stack checks.
            foreach (var drop in save.WorldItems)
            {
                if (drop == null || !drops.Add(drop.ObjectId))
                    throw new InvalidDataException("Invalid/duplicate saved drop.");
                Position(drop.Position);
                if (drop.IsPowerup)
                {
                    if (!ItemManager.Instance.allPowerups.ContainsKey(drop.PowerupId))
                        throw new InvalidDataException("Missing dropped powerup.");
                }
                else Stack(new ItemStackSave
                {
                    ItemId = drop.ItemId,
                    ItemName = drop.ItemName,
                    Amount = drop.Amount,
                    FuelUses = drop.FuelUses
                });
            }
        }
    }

    internal static class SaveRegressionTests
    {
        // Pure checks that run without a loaded world.
        internal static bool RunPure(out string details)
        {
            // Check throws on the first false result, so counting stops there and the catch
            // reports how many checks passed before it.
            int checks = 0;
            void Check(bool passed, string label)
            {
                if (!passed) throw new Exception(label);
                checks++;
            }
            try
            {
                // The roster holds peers 1 and 2: freeze ACKs must come from both before any
                // snapshot vote counts, repeated votes return false, and an empty roster counts as
                // complete at once.
                var votes = new SaveBarrierVotes(new[] { 1, 2 });
                Check(!votes.AllFrozen && !votes.AllSnapshots, "No premature barrier completion");
                Check(!votes.Freeze(99), "Unknown peer cannot vote");
                Check(!votes.Snapshot(1), "Snapshot before freeze fence rejected");
                Check(votes.Freeze(1) && !votes.Freeze(1) && !votes.AllFrozen, "Duplicate ACK cannot replace missing peer");
                Check(votes.Freeze(2) && votes.AllFrozen, "All freeze ACKs required");
                Check(votes.Snapshot(1) && !votes.AllSnapshots, "All snapshots required");
                Check(votes.Snapshot(2) && votes.AllSnapshots && !votes.Snapshot(2), "Unique complete roster");
                Check(new SaveBarrierVotes(Array.Empty<int>()).AllSnapshots, "Solo fence");

                // The queue replays in the order it was filled and is empty afterwards.
                var queue = new SaveReplayQueue();
                var observed = new List<int>();
                Check(queue.Enqueue(new byte[] { 1 }, bytes => observed.Add(bytes[0])), "Queue accepted mutation");
                Check(queue.Enqueue(new byte[] { 2 }, bytes => observed.Add(bytes[0])), "Queue second mutation");
                queue.Replay();
                Check(observed.SequenceEqual(new[] { 1, 2 }) && queue.Count == 0, "Ordered replay");
                // A payload of 4,194,305 bytes, one byte past 4 MiB, must be refused.
                Check(!queue.Enqueue(new byte[4_194_305], _ => { }), "Bound replay memory");
                queue.Enqueue(new byte[] { 3 }, bytes => observed.Add(bytes[0]));
                // Clear drops the pending third entry, so the later Replay leaves observed with
                // two values.
                queue.Clear();
                queue.Replay();
                Check(observed.Count == 2, "No replay across teardown");

                var hostState = new PlayerRunSave
                {
                    Hp = 70f,
                    PendingContractCoins = 1234
                };
                var peerState = new PlayerRunSave { Hp = 35f };
                var snapshot = new RunSaveData
                {
                    SteamId = 111,
                    Player = hostState
                };
                // Peer 222 appears once, and host 111 appears both as the snapshot owner and in a
                // participant entry that points to the peer's state.
                snapshot.Participants = new List<ParticipantSave>
                {
                    new ParticipantSave { SteamId = 222, Player = peerState },
                    // Stale host entry must not override the authoritative owner.
                    new ParticipantSave { SteamId = 111, Player = peerState }
                };
                // Selecting 111 must return the owner's state rather than the participant entry
                // with the same id.
                Check(ReferenceEquals(
                    SavePlayerIdentity.Select(snapshot, 111), hostState),
                    "Host identity wins over stale participant entry");
                Check(ReferenceEquals(
                    SavePlayerIdentity.Select(snapshot, 222), peerState),
                    "New host selects own participant character");
                // An id that is neither the owner nor a participant yields null.
                Check(SavePlayerIdentity.Select(snapshot, 333) == null,
                    "Unknown new host keeps fresh character");
                Check(ReferenceEquals(
                    SavePlayerIdentity.Index(snapshot)[111], hostState),
                    "Old host retained for later join");
                bool failedSafely = false;
                try
                {
                    // An empty snapshot with no owner id is expected to throw
                    // InvalidOperationException, and only that type counts as a pass.
                    SavePlayerIdentity.Select(new RunSaveData(), 222);
                }
                catch (InvalidOperationException)
                {
                    failedSafely = true;
                }
                Check(failedSafely, "Unknown legacy owner fails safely");

                // Encode followed by Decode must keep both the coin balance (1234) and Hp (70).
                var decoded = ParticipantSaves.Decode(ParticipantSaves.Encode(hostState));
                Check(decoded.PendingContractCoins == 1234 &&
                    decoded.Hp == 70f,
                    "Contract debt XML round trip");
                Check(new PlayerRunSave().PendingContractCoins == 0,
                    "Old optional field defaults to zero");
                // Pins both ends of the clamp: -1 becomes 0 and int.MaxValue is unchanged.
                Check(SaveContentPreflight.NormalizePendingCoins(-1) == 0 &&
                    SaveContentPreflight.NormalizePendingCoins(int.MaxValue) ==
                    int.MaxValue,
                    "Reward bounds");
                details = checks + " save regression checks passed.";
                return true;
            }
            catch (Exception e)
            {
                // The message keeps the passed count and the failing label carried by the
                // exception.
                details = "Save regression failed after " + checks + " checks: " + e.Message;
                return false;
            }
        }
    }
}
