/*
 * Rolls, stores and settles per-player artifact choice offers for loot chests. On the host,
 * RegisterServerOffer checks the opener, rolls choices from the game seed and chest id, and stores
 * the offer in ServerOffers keyed by player and chest. It then marks the chest consumed and sends
 * the choices to a remote opener, whose overlay answers through SubmitChoice. HandleChoice checks
 * that the offer still exists and has the same owner, limits the grant by the remaining stacks,
 * removes the offer and then drops and picks up the powerup for that player. Offers that expire,
 * lose their owner or reach an invalid state are removed and refunded as one dropped powerup. A
 * choice token is a powerup id, and its bitwise complement (a negative value) marks a mythical
 * option inside an ordinary chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    // A three-artifact choice chest. The server rolls the offer from the same
    // ItemManager powerup register the vanilla chest uses.
    internal static class ArtifactChoiceService
    {
        internal static bool HasPendingOffers
        {
            get
            {
                // Reading this property prunes expired offers first, so on the host a plain check
                // can remove offers and drop their refunds.
                PruneExpired();
                return ServerOffers.Count > 0;
            }
        }

        /// <summary>
        /// Every condition must hold: the chest has not been consumed, mutations are not blocked,
        /// the game is Playing, the player resolves and stands within 15 units of the chest.
        /// ConsumedChests is cleared only by Reset, so each chest registers an offer at most once
        /// per session.
        /// </summary>
        internal static bool CanOpen(LootContainerInteract chest, int playerId)
        {
            PlayerManager player;
            return chest != null && !SaveCheckpointSafety.MutationsBlocked && !ConsumedChests.Contains(chest.GetId()) && GameManager.state == GameManager.GameState.Playing &&
                InteractionGuard.TryPlayer(playerId, out player) && InteractionGuard.InRange(player, chest.transform.position, 15.0f);
        }

        /// <summary>
        /// The choice packet goes from client to host, and the offer and reply packets go from host
        /// to client. Reply codes: Granted ends the choice, Retry keeps the offer for another
        /// attempt, and Gone means no offer remains.
        /// </summary>
        internal const int ChoicePacketId = 240;
        private const int OfferPacketId = 270;
        private const int ReplyPacketId = 271;
        internal const int ReplyGranted = 0;
        internal const int ReplyRetry = 1;
        internal const int ReplyGone = 2;

        internal static int[] GenerateChoices(LootContainerInteract chest, int playerId = -1)
        {
            if (chest == null || ItemManager.Instance == null)
                return Array.Empty<int>();
            int[] choices = MythicalArtifactService.IsMythicalChest(chest)
                ? GenerateMythicalChoices(chest.GetId(), playerId)
                : GenerateOrdinaryChoices(chest.GetId(), chest.white, chest.blue, chest.gold, playerId);
            // The test powerup is placed in slot 0 only when some choices were rolled, the id is
            // registered and the player is below its cap.
            if (chest.testPowerup && chest.powerupToTest != null && choices.Length > 0 && ItemManager.Instance.allPowerups != null &&
                ItemManager.Instance.allPowerups.ContainsKey(chest.powerupToTest.id))
            {
                int forced = chest.powerupToTest.id;
                if (IsAtCap(forced, playerId, MythicalArtifactService.IsMythicalChest(chest)))
                    return choices;
                // Tokens are decoded before comparing, so a mythical complement of the forced id
                // also counts as already present.
                int existing = Array.FindIndex(choices, token => (token < 0 ? ~token : token) == forced);
                // The forced id is moved to the front without duplication. For example, [5,8,12]
                // with forced 12 gives existing 2, so slot 2 takes 5 and slot 0 takes 12, giving
                // [12,8,5]. The id is written as a plain positive id.
                if (existing > 0)
                    choices[existing] = choices[0];
                choices[0] = forced;
            }
            return choices;
        }

        // A Mythical chest lists up to three Mythical Artifacts. Artifacts at
        // their cap are checked explicitly rather than trusting every caller
        // not to be stale.
        private static int[] GenerateMythicalChoices(int chestId, int playerId)
        {
            // Mythical ids are filtered with the mythical cap, so an artifact the player has maxed
            // out is never offered.
            var available = MythicalArtifactService.GetMythicalChoiceIds().Where(id => !IsAtCap(id, playerId, true)).ToList();
            if (available == null || available.Count == 0)
                return Array.Empty<int>();
            // The seed mixes the game seed and chest id with multiplier constants in unchecked int
            // arithmetic, so every peer gets the same stream for the same chest. The added
            // constant differs from the ordinary rolls, which keeps the two streams apart.
            var random = new DeterministicRoll(GameManager.GetSeed() * 16777619 + chestId * 486187739 + 1597463007);
            var choices = new List<int>(Mathf.Min(3, available.Count));
            // Draws repeat until min(3, available) distinct ids are collected, and a repeated draw
            // is rejected.
            while (choices.Count < Mathf.Min(3, available.Count))
            {
                int id = available[random.Range(available.Count)];
                if (!choices.Contains(id))
                    choices.Add(id);
            }
            return choices.ToArray();
        }

        internal static int[] GenerateOrdinaryChoices(int chestId, float white, float blue, float gold, int playerId = -1)
        {
            int[] choices = GenerateChoices(chestId, white, blue, gold, playerId, 3);
            // Negative tier weights are clamped to zero before they are used in the mythical
            // chance.
            float total = Mathf.Max(0, white) + Mathf.Max(0, blue) + Mathf.Max(0, gold);
            // The chance of a mythical slot is the weighted mean of 1%, 3% and 5%. For example,
            // white 1, blue 1, gold 0 gives (0.01+0.03)/2 = 0.02. With no positive weight it falls
            // back to 1%.
            float mythicalChance = total > 0
                ? (Mathf.Max(0, white) * 0.01f + Mathf.Max(0, blue) * 0.03f + Mathf.Max(0, gold) * 0.05f) / total
                : 0.01f;
            var random = new DeterministicRoll(GameManager.GetSeed() * 16777619 + chestId * 486187739 + 95162);
            // Sorting by id makes the random index select the same mythical on every peer.
            int[] mythical = MythicalArtifactService.GetMythicalChoiceIds().Where(id => !IsAtCap(id, playerId, true)).OrderBy(id => id).ToArray();
            for (var slot = 0; slot < choices.Length; slot++)
            {
                if (random.NextFloat() >= mythicalChance)
                    continue;
                // A mythical already offered in another slot is excluded, with tokens decoded
                // first. The replaced slot stores the complement, so id 7 becomes -8.
                int[] unused = mythical.Where(id => !choices.Where((_, index) => index != slot).Any(token => (token < 0 ? ~token : token) == id)).ToArray();
                if (unused.Length > 0)
                    choices[slot] = ~unused[random.Range(unused.Length)];
            }
            return choices;
        }

        internal static int[] GenerateChoices(int chestId, float white, float blue, float gold, int playerId = -1, int count = 3)
        {
            var items = ItemManager.Instance?.allPowerups;
            if (items == null)
                return Array.Empty<int>();

            // Stable id order so the seeded picks do not depend on
            // dictionary enumeration order.
            var all = items.Where(pair => pair.Value != null && !IsAtCap(pair.Key, playerId)).Select(pair => pair.Key).OrderBy(id => id).ToList();
            if (all.Count == 0)
                return Array.Empty<int>();
            var whiteIds = all.Where(id => items[id].tier == Powerup.PowerTier.White).ToList();
            var blueIds = all.Where(id => items[id].tier == Powerup.PowerTier.Blue).ToList();
            var orangeIds = all.Where(id => items[id].tier == Powerup.PowerTier.Orange).ToList();

            // This seed uses a different constant mix from the mythical rolls, so adding mythicals
            // does not shift the ordinary picks.
            var random = new DeterministicRoll(GameManager.GetSeed() * 486187739 + chestId * 16777619 + 219671);
            var choices = new List<int>(Mathf.Min(count, all.Count));
            for (int i = 0; i < Mathf.Min(count, all.Count); i++)
            {
                int picked = -1;
                // Each slot gets up to 20 weighted draws. A draw repeats while nothing was picked
                // or the pick is already in the offer.
                for (int attempt = 0; attempt < 20 && (picked < 0 || choices.Contains(picked)); attempt++)
                {
                    var candidates = PickTier(random, whiteIds, blueIds, orangeIds, white, blue, gold);
                    if (candidates.Count > 0)
                        picked = candidates[random.Range(candidates.Count)];
                }
                // If all draws failed or repeated, the slot takes the lowest id not yet offered,
                // still in sorted order, so every peer falls back the same way.
                if (picked < 0 || choices.Contains(picked))
                {
                    // Deterministic fallback preserves a full, unique offer when
                    // empty tiers displace the rarity roll.
                    picked = -1;
                    foreach (int id in all)
                        if (!choices.Contains(id))
                        {
                            picked = id;
                            break;
                        }
                }
                // The loop stops early only if no unused id is left.
                if (picked < 0)
                    break;
                choices.Add(picked);
            }

            return choices.ToArray();
        }

        /// <summary>
        /// Chooses one tier list with probability in proportion to its weight, and an empty tier is
        /// given zero weight.
        /// </summary>
        private static List<int> PickTier(DeterministicRoll random, List<int> white, List<int> blue, List<int> orange, float whiteWeight, float blueWeight, float orangeWeight)
        {
            whiteWeight = white.Count > 0 ? Mathf.Max(0, whiteWeight) : 0;
            blueWeight = blue.Count > 0 ? Mathf.Max(0, blueWeight) : 0;
            orangeWeight = orange.Count > 0 ? Mathf.Max(0, orangeWeight) : 0;
            float total = whiteWeight + blueWeight + orangeWeight;
            // When no non-empty tier has a positive weight, each non-empty tier gets weight 1. If
            // all three lists are empty the roll is 0 and the empty orange list is returned, which
            // the caller treats as no candidate.
            if (total <= 0)
            {
                // Fall back to equal weights, while ensuring empty classes
                // cannot receive probability.
                whiteWeight = white.Count > 0 ? 1 : 0;
                blueWeight = blue.Count > 0 ? 1 : 0;
                orangeWeight = orange.Count > 0 ? 1 : 0;
                total = whiteWeight + blueWeight + orangeWeight;
            }

            // The roll falls in [0, total). For example, weights 3, 1 and 0 send rolls below 3 to
            // white and rolls from 3 to below 4 to blue.
            float roll = random.NextFloat() * total;
            if (roll < whiteWeight) return white;
            if (roll < whiteWeight + blueWeight) return blue;
            return orange;
        }

        internal static bool RegisterServerOffer(LootContainerInteract chest, int fromClient)
        {
            // A negative client id is rejected before CanOpen, and CanOpen also covers range, game
            // state and whether the chest was already consumed.
            if (chest == null || fromClient < 0 || !CanOpen(chest, fromClient))
                return false;
            int[] choices = GenerateChoices(chest, fromClient);
            if (choices.Length == 0)
                return false;
            Player player = Server.clients[fromClient].player;
            var offer = new ArtifactOffer
            {
                ChestId = chest.GetId(),
                PlayerId = fromClient,
                Choices = choices,
                Mythical = MythicalArtifactService.IsMythicalChest(chest),
                Owner = player,
                OwnerSteam = player.steamId.Value,
                ExpiresAt = Time.unscaledTime + 30.0f * 60.0f,
                RefundPosition = chest.transform.position + Vector3.up * 1.2f,
            };
            // A new offer for the same player and chest replaces the old one without a refund.
            ServerOffers[OfferKey(fromClient, offer.ChestId)] = offer;
            // Reserve only after choices are valid.
            ConsumedChests.Add(offer.ChestId);
            Plugin.Log.LogInfo($"Artifact offer chest={offer.ChestId}, player={fromClient}, choices={string.Join(",", choices)}");
            // The host's own opener is not sent a packet. Only remote peers receive the offer
            // message.
            if (LocalClient.instance == null || fromClient != LocalClient.instance.myId)
                SendOffer(offer);
            return true;
        }

        private static void SendOffer(ArtifactOffer offer)
        {
            // Field order is chest id, mythical flag, count and then each token. ReceiveOffer
            // reads them in exactly this order.
            using (Packet packet = new Packet(OfferPacketId))
            {
                packet.Write(offer.ChestId);
                packet.Write(offer.Mythical);
                packet.Write(offer.Choices.Length);
                foreach (int choice in offer.Choices)
                    packet.Write(choice);
                MpNet.ToPeer(offer.PlayerId, packet);
            }
        }

        internal static void ReceiveOffer(Packet packet)
        {
            // The host never processes offer packets, since its offers are handled locally.
            if (LocalClient.serverOwner)
                return;
            try
            {
                int chestId = packet.ReadInt();
                bool mythical = packet.ReadBool();
                int count = packet.ReadInt();
                // A count outside 1..5 is ignored without logging, which limits how far a bad
                // packet can make the client allocate or read.
                if (count <= 0 || count > 5)
                    return;
                int[] choices = new int[count];
                for (int i = 0; i < count; i++)
                    choices[i] = packet.ReadInt();
                ArtifactChoiceOverlay.ShowOffer(chestId, choices, mythical);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"Rejected artifact offer: {error.Message}");
            }
        }

        internal static void ReceiveReply(Packet packet)
        {
            if (LocalClient.serverOwner)
                return;
            // The reply carries the chest id and then the reply code, written in that order by
            // HandleChoicePacket.
            try { ArtifactChoiceOverlay.HandleReply(packet.ReadInt(), packet.ReadInt()); }
            catch (Exception error) { Plugin.Log.LogWarning($"Rejected artifact choice reply: {error.Message}"); }
        }

        // Thin adapter for premium rainbow chests: the given choices are
        // registered as they are, without rarity weighting.
        internal static void RegisterRainbowOffer(int chestId, int playerId, int[] choices)
        {
            // Without a connected server player, no offer is stored.
            var player = Server.clients != null && Server.clients.TryGetValue(playerId, out var client) ? client?.player : null;
            if (player == null) return;
            // The refund position first uses the player's position and is then replaced by the
            // chest object's position when the chest is found. If neither is found it stays zero,
            // and Refund reads zero as a signal to use the player's position at refund time.
            Vector3 refund = GameManager.players != null && GameManager.players.TryGetValue(playerId, out var manager) && manager != null
                ? manager.transform.position + Vector3.up * 1.2f : Vector3.zero;
            if (ResourceManager.Instance?.list != null && ResourceManager.Instance.list.TryGetValue(chestId, out var chestObject) && chestObject != null)
                refund = chestObject.transform.position + Vector3.up * 1.2f;
            // Rainbow offers store the given tokens as they are and do not mark the chest in
            // ConsumedChests.
            ServerOffers[OfferKey(playerId, chestId)] = new ArtifactOffer
            {
                ChestId = chestId, PlayerId = playerId, Choices = choices, Rainbow = true,
                Owner = player, OwnerSteam = player.steamId.Value,
                ExpiresAt = Time.unscaledTime + 30.0f * 60.0f, RefundPosition = refund,
            };
        }

        // Repeated opens may refresh a still-unclaimed premium offer, but
        // never replace it.
        internal static void EnsureRainbowOffer(int chestId, int playerId, int[] choices)
        {
            // An existing offer only has its expiry extended, and the passed choices are ignored.
            if (ServerOffers.TryGetValue(OfferKey(playerId, chestId), out var existing))
                existing.ExpiresAt = Time.unscaledTime + 30.0f * 60.0f;
            else
                RegisterRainbowOffer(chestId, playerId, choices);
        }

        internal static void Reset()
        {
            // Offers are dropped here without refunds, unlike ForgetPlayer and PruneExpired.
            ServerOffers.Clear();
            ConsumedChests.Clear();
            ArtifactChoiceOverlay.Reset();
        }

        internal static void ForgetPlayer(int playerId)
        {
            // The matches are copied to an array first so the dictionary is not modified while it
            // is being enumerated.
            foreach (var pair in ServerOffers.Where(pair => pair.Value.PlayerId == playerId).ToArray())
            {
                ServerOffers.Remove(pair.Key);
                Refund(pair.Value, "owner disconnected");
            }
        }

        private static void PruneExpired()
        {
            // Only the host owns offers, so clients never expire or refund anything.
            if (ServerOffers.Count == 0 || !LocalClient.serverOwner)
                return;
            float now = Time.unscaledTime;
            foreach (var pair in ServerOffers.Where(pair => now > pair.Value.ExpiresAt).ToArray())
            {
                ServerOffers.Remove(pair.Key);
                Refund(pair.Value, "offer expired");
            }
        }

        // Abandonment refunds the first offered option, never a second one.
        // Spawn at the stored refund position, preferably near the original
        // chest, and register it as a networked powerup.
        private static void Refund(ArtifactOffer offer, string reason)
        {
            if (offer == null)
                return;
            // A rainbow chest is notified of abandonment even when no powerup can be refunded
            // afterward.
            if (offer.Rainbow)
                RainbowChestService.AbandonReward(offer.ChestId, offer.PlayerId);
            // Only slot 0 is refunded. A negative token decodes to its mythical id, so -8 becomes
            // powerup 7.
            int token = offer.Choices != null && offer.Choices.Length > 0 ? offer.Choices[0] : -1;
            int powerupId = token < 0 ? ~token : token;
            if (offer.Choices == null || offer.Choices.Length == 0 || GameManager.instance == null ||
                ItemManager.Instance?.allPowerups == null || !ItemManager.Instance.allPowerups.ContainsKey(powerupId))
            {
                Plugin.Log.LogWarning($"Artifact offer chest={offer.ChestId}, player={offer.PlayerId} abandoned ({reason}); no refund possible.");
                return;
            }
            Vector3 position = offer.RefundPosition;
            // A zero refund position is replaced by a point 1.2 units above the player at refund
            // time.
            if (position == Vector3.zero && GameManager.players != null && GameManager.players.TryGetValue(offer.PlayerId, out var playerManager) && playerManager != null)
                position = playerManager.transform.position + Vector3.up * 1.2f;
            int lootId = ItemManager.Instance.GetNextId();
            // The drop is registered as mythical before it spawns if the chest was mythical or the
            // token was a complement.
            if (offer.Mythical || token < 0)
                MythicalArtifactService.RegisterDrop(lootId, powerupId, true);
            // The powerup is spawned on the host and then broadcast with the same loot id, so all
            // peers refer to the same drop.
            ItemManager.Instance.DropPowerupAtPosition(powerupId, position, lootId);
            ServerSend.DropPowerupAtPosition(powerupId, lootId, position);
            Plugin.Log.LogInfo($"Artifact offer chest={offer.ChestId}, player={offer.PlayerId} refunded as powerup {powerupId} ({reason}).");
        }

        internal static bool SubmitChoice(int chestId, int powerupId)
        {
            if (!RainbowChestService.LocalAlive || SaveCheckpointSafety.MutationsBlocked)
                return false;
            // The host settles its own choice directly and reports success only for Granted.
            if (LocalClient.serverOwner)
                return HandleChoice(LocalClient.instance.myId, chestId, powerupId) == ReplyGranted;
            try
            {
                using (Packet packet = new Packet(ChoicePacketId))
                {
                    packet.Write(chestId);
                    packet.Write(powerupId);
                    // If SendTCPData could not be found through reflection, nothing is sent. For a
                    // remote client, true means only that the packet was sent, and the result
                    // arrives later through ReceiveReply.
                    if (SendTcp == null)
                        return false;
                    SendTcp.Invoke(null, new object[] { packet });
                    return true;
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogError("Could not send artifact choice: " + error);
                return false;
            }
        }

        internal static void HandleChoicePacket(int fromClient, Packet packet)
        {
            int chestId;
            int reply;
            // The chest id and then the offered token are read. A malformed packet is logged and
            // gets no reply.
            try { chestId = packet.ReadInt(); reply = HandleChoice(fromClient, chestId, packet.ReadInt()); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"Rejected malformed artifact choice from {fromClient}: {error.Message}");
                return;
            }
            // The host's own id gets no reply packet, because SubmitChoice already used the return
            // value.
            if (LocalClient.instance != null && fromClient == LocalClient.instance.myId)
                return;
            using (Packet response = new Packet(ReplyPacketId))
            {
                response.Write(chestId);
                response.Write(reply);
                MpNet.ToPeer(fromClient, response);
            }
        }

        private static int HandleChoice(int fromClient, int chestId, int powerupId)
        {
            // A negative id is the complement of a mythical option offered by
            // an ordinary chest; the client sends the option as it was offered.
            long key = OfferKey(fromClient, chestId);
            // If the game cannot accept choices now, Retry is returned while the offer still
            // exists, so the client can try again later. Otherwise Gone is returned.
            if (!LocalClient.serverOwner || SaveCheckpointSafety.MutationsBlocked || GameManager.state != GameManager.GameState.Playing ||
                !InteractionGuard.TryPlayer(fromClient, out var playerManager))
                return ServerOffers.ContainsKey(key) ? ReplyRetry : ReplyGone;
            // Expired offers are pruned, and refunded, before the lookup, so a late choice finds
            // no offer.
            PruneExpired();
            if (!ServerOffers.TryGetValue(key, out var offer) || offer.Choices == null || !offer.Choices.Contains(powerupId))
            {
                // Missing/expired means the unchosen option was already refunded
                // or abandoned - tell the client to close instead of retrying.
                Plugin.Log.LogWarning($"Rejected unoffered artifact {powerupId} from player {fromClient}, chest {chestId}");
                // A missing offer returns Gone, while an existing offer without the sent token
                // returns Retry.
                return offer == null ? ReplyGone : ReplyRetry;
            }
            bool mythical = offer.Mythical || powerupId < 0;
            // For a rainbow offer, the grant count comes from how many slots hold the chosen
            // token, counted on raw tokens before decoding.
            int choiceGrantCount = offer.Rainbow
                ? RainbowChestRules.MatchReward(offer.Choices.Count(token => token == powerupId))
                : 1;
            if (powerupId < 0)
                powerupId = ~powerupId;
            if (Server.clients == null || !Server.clients.TryGetValue(fromClient, out Client client) || client?.player == null ||
                ItemManager.Instance?.allPowerups == null || !ItemManager.Instance.allPowerups.TryGetValue(powerupId, out Powerup powerup))
            {
                ServerOffers.Remove(key);
                Refund(offer, "invalid choice state");
                return ReplyGone;
            }
            // Both the player object and its Steam id must match the ones stored at registration.
            // A different player in the same slot forfeits the offer to a refund.
            if (offer.Owner != client.player || offer.OwnerSteam != client.player.steamId.Value)
            {
                ServerOffers.Remove(key);
                Refund(offer, "owner changed");
                return ReplyGone;
            }
            // A capped choice keeps the offer so the player can pick another option.
            if (IsAtCap(powerupId, fromClient, mythical))
            {
                Plugin.Log.LogWarning($"Rejected capped artifact {powerupId} from player {fromClient}, chest {chestId}");
                return ReplyRetry;
            }
            // The number of grants is limited to the stacks left. For example, three matches with
            // one stack left grant once.
            choiceGrantCount = Mathf.Min(choiceGrantCount, RemainingStacks(powerupId, fromClient, mythical));
            // The offer is removed before granting, so a repeated packet finds no offer and
            // receives Gone.
            ServerOffers.Remove(key);
            if (!RainbowChestService.BeginRewardGrant(chestId, fromClient))
                return ReplyGone;
            for (int grant = 0; grant < choiceGrantCount; grant++)
                Grant(fromClient, client.player, powerup, mythical);
            RainbowChestService.RewardGranted(chestId, fromClient);
            return ReplyGranted;
        }

        private static void Grant(int fromClient, Player serverPlayer, Powerup powerup, bool mythical)
        {
            // The drop appears 1.2 units above the player, or at the origin if no player manager
            // is found.
            Vector3 position = GameManager.players != null && GameManager.players.TryGetValue(fromClient, out var playerManager) && playerManager != null
                ? playerManager.transform.position + Vector3.up * 1.2f
                : Vector3.zero;
            int lootId = ItemManager.Instance.GetNextId();
            if (mythical)
                MythicalArtifactService.RegisterDrop(lootId, powerup.id, true);
            ItemManager.Instance.DropPowerupAtPosition(powerup.id, position, lootId);
            ServerSend.DropPowerupAtPosition(powerup.id, lootId, position);
            if (serverPlayer.powerups != null && powerup.id >= 0 && powerup.id < serverPlayer.powerups.Length)
                serverPlayer.powerups[powerup.id] += mythical ? 5 : 1;
            if (mythical)
                MythicalArtifactService.RegisterServerPickup(fromClient, powerup.id);
            if (GameManager.instance != null)
                GameManager.instance.powerupsPickedup = true;
            if (serverPlayer.stats != null)
            {
                serverPlayer.stats.TryGetValue("Powerups", out int stat);
                serverPlayer.stats["Powerups"] = stat + 1;
            }
            // The host's own inventory is updated directly, because the drop is picked up at once
            // and never collected by hand.
            if (LocalClient.instance != null && fromClient == LocalClient.instance.myId && PowerupInventory.Instance != null)
            {
                PowerupInventory.Instance.AddPowerup(powerup.name, powerup.id, lootId);
                if (mythical) MythicalArtifactService.ApplyLocalPickup(powerup.id);
            }
            // The drop is picked up immediately on the host and broadcast, so the item never stays
            // in the world, and its mythical registration is then forgotten.
            ItemManager.Instance.PickupItem(lootId);
            ServerSend.PickupItem(fromClient, lootId);
            MythicalArtifactService.ForgetDrop(lootId);
            Plugin.Log.LogInfo($"Granted chosen {(mythical ? "mythical " : string.Empty)}artifact {powerup.name} ({powerup.id}) to player {fromClient}");
        }

        // Client inventory mirror (server mirror lives on Server.clients)
        internal static int CurrentStacks(int powerupId)
        {
            // The private powerups array is read through reflection. It returns 0 when the
            // inventory, the field or the index is unavailable.
            if (PowerupInventory.Instance == null || PowerupsField == null)
                return 0;
            var counts = (int[]) PowerupsField.GetValue(PowerupInventory.Instance);
            if (counts == null || powerupId < 0 || powerupId >= counts.Length)
                return 0;
            return counts[powerupId];
        }

        internal static bool IsAtCap(int powerupId, int playerId = -1, bool mythical = false)
        {
            // An unknown powerup is never treated as capped.
            if (ItemManager.Instance?.allPowerups == null || !ItemManager.Instance.allPowerups.TryGetValue(powerupId, out var powerup) || powerup == null)
                return false;
            string name = powerup.name ?? string.Empty;
            // Host counts are used only when a player id is given on the host. Otherwise the local
            // client's counts are read.
            bool server = playerId >= 0 && LocalClient.serverOwner;
            int mythicalCap = MythicalArtifactService.MaxStacks(name);
            int mythicalCount = server ? MythicalArtifactService.ServerCount(playerId, powerupId) : MythicalArtifactService.Count(powerupId);
            // A mythical cap of zero or less counts as capped, so such artifacts are never
            // offered.
            if (mythical)
                return mythicalCap <= 0 || mythicalCount >= mythicalCap;
            int normalCap = ArtifactBalance.MaxStacks(name);
            // A negative normal cap means unlimited. For example, with cap 3 and 3 stacks held,
            // the powerup is capped.
            if (normalCap < 0)
                return false;
            int count = server ? ServerStackCount(playerId, powerupId) : CurrentStacks(powerupId);
            return count >= normalCap;
        }

        // Non-negative remaining mirror units for a requested choice batch.
        internal static int RemainingStacks(int powerupId, int playerId = -1, bool mythical = false)
        {
            if (ItemManager.Instance?.allPowerups == null || !ItemManager.Instance.allPowerups.TryGetValue(powerupId, out var powerup) || powerup == null)
                return 0;
            bool server = playerId >= 0 && LocalClient.serverOwner;
            int cap = mythical ? MythicalArtifactService.MaxStacks(powerup.name ?? string.Empty) : ArtifactBalance.MaxStacks(powerup.name ?? string.Empty);
            // An uncapped artifact reports int.MaxValue, so the clamp in HandleChoice leaves the
            // grant count unchanged.
            if (cap < 0)
                return int.MaxValue;
            int current = mythical
                ? (server ? MythicalArtifactService.ServerCount(playerId, powerupId) : MythicalArtifactService.Count(powerupId))
                : (server ? ServerStackCount(playerId, powerupId) : CurrentStacks(powerupId));
            // Negative counts and overshoots are clamped. For example, cap 3 with 1 held gives 2,
            // and cap 3 with 5 held gives 0.
            return Mathf.Max(0, cap - Mathf.Max(0, current));
        }

        private static int ServerStackCount(int playerId, int powerupId)
        {
            if (Server.clients == null || !Server.clients.TryGetValue(playerId, out Client client) || client?.player?.powerups == null ||
                powerupId < 0 || powerupId >= client.player.powerups.Length)
                return 0;
            return Mathf.Max(0, client.player.powerups[powerupId]);
        }

        private static long OfferKey(int playerId, int chestId)
        {
            // The player id fills the high 32 bits and the chest id, cast to uint, fills the low
            // 32 bits, so a negative chest id does not sign-extend into the player bits. For
            // example, player 2 and chest 5 give 0x0000000200000005.
            return ((long)playerId << 32) ^ (uint)chestId;
        }

        private static readonly Dictionary<long, ArtifactOffer> ServerOffers = new Dictionary<long, ArtifactOffer>();
        private static readonly MethodInfo SendTcp = AccessTools.Method(typeof(ClientSend), "SendTCPData");
        private static readonly FieldInfo PowerupsField = AccessTools.Field(typeof(PowerupInventory), "powerups");
        /// <summary>
        /// Chest ids reserved by RegisterServerOffer. CanOpen refuses them until Reset.
        /// </summary>
        private static readonly HashSet<int> ConsumedChests = new HashSet<int>();

        // Seeded xorshift generator so every peer rolls the same offer.
        private sealed class DeterministicRoll
        {
            private uint state;

            internal DeterministicRoll(int seed)
            {
                // A zero state would stay zero forever under xorshift, so a zero seed is replaced
                // by a fixed non-zero constant.
                state = seed == 0 ? 0xA341316Cu : unchecked((uint)seed);
            }

            internal uint Next()
            {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                return state;
            }

            internal int Range(int max)
            {
                // A modulo of the next value gives [0, max), and any max of 1 or less returns 0
                // without advancing the state.
                return max > 1 ? (int)(Next() % (uint)max) : 0;
            }

            internal float NextFloat()
            {
                // The low 24 bits divided by 2^24 give a float in [0, 1) that single precision
                // represents exactly.
                return (Next() & 0xFFFFFFu) / 16777216f;
            }
        }
    }
}
