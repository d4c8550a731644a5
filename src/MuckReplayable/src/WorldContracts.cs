/*
 * Sets up three daily contracts (easy, medium, hard) and tracks their progress, but only for days
 * below 10. The set is rebuilt whenever the world seed or day changes, using a Random seeded from
 * both so every player gets the same picks. Gather contracts are counted from each player's own
 * inventory on each TickInventory. Kill and totem contracts are counted on the host and sent to
 * peers through TickHostSync and ReceiveProgress. A finished contract adds its reward to
 * PendingRewardCoins, which PayPendingRewards moves into the inventory one stack at a time when
 * there is room. ResetForNewWorld, called from the GameManager.Awake prefix, clears all shared
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MuckReforged
{
    /// <summary>
    /// Mutable progress record for one contract; Completed only ever becomes true here, through
    /// TryComplete.
    /// </summary>
    internal sealed class WorldContract
    {
        internal string Title;
        internal WorldContractKind Kind;
        internal int Target;
        internal int Reward;
        internal int Progress;
        /// <summary>
        /// Used only by GatherCoalIron, which holds the iron count here and the coal count in
        /// Progress.
        /// </summary>
        internal int SecondaryProgress;
        internal bool Completed;
        internal string Summary;
    }

    internal static class WorldContractService
    {
        /// <summary>
        /// Coins earned but not yet placed in the inventory; restoring a value clamps it to zero or
        /// more.
        /// </summary>
        internal static int PendingRewardCoins { get; private set; }

        internal static void RestorePendingReward(int amount)
        {
            PendingRewardCoins = Math.Max(0, amount);
        }
        /// <summary>
        /// Same as RestorePendingReward, under a second name.
        /// </summary>
        internal static void RestorePendingRewards(int amount) { RestorePendingReward(amount); }

        internal static void ResetForNewWorld()
        {
            activeSeed = int.MinValue;
            activeDay = -1;
            Active.Clear();
            CountedKills.Clear();
            CountedTotems.Clear();
            PendingRewardCoins = 0;
            progressDirty = false;
            nextBroadcast = 0f;
            SuppressKills = false;
        }

        internal static IReadOnlyList<WorldContract> Contracts { get { return Active; } }

        /// <summary>
        /// Must be called before the contract list is read or updated; repeated calls with the same
        /// day and seed keep existing progress.
        /// </summary>
        internal static void Ensure(int day, int seed)
        {
            // A new seed also clears the kill and totem dedupe sets, so ids from the earlier world
            // cannot block counting.
            if (seed != activeSeed)
            {
                activeSeed = seed;
                activeDay = -1;
                Active.Clear();
                CountedKills.Clear();
                CountedTotems.Clear();
            }
            // From day 10 onward there are no contracts; the list stays empty and activeDay
            // follows the day.
            if (day >= 10)
            {
                activeDay = day;
                Active.Clear();
                return;
            }
            // Rebuilding only on a change of day keeps progress made earlier in that day.
            if (day == activeDay) return;
            activeDay = day;
            Active.Clear();
            // Multiplication binds tighter than XOR, so the seed is (seed*397) ^ (day*7919). The
            // three Choose calls must keep this order so that every client draws the same
            // sequence.
            var random = new System.Random(seed * 397 ^ day * 7919);
            Active.Add(ChooseEasy(random));
            Active.Add(ChooseMedium(random));
            Active.Add(ChooseHard(random));
        }

        /// <summary>
        /// Each tier draws one random number; easy picks among 3 options, medium and hard among 4.
        /// Reward is 100, 250 or 600 coins.
        /// </summary>
        private static WorldContract ChooseEasy(System.Random random)
        {
            switch (random.Next(3))
            {
                case 0: return New("Defeat 3 weaker enemies", WorldContractKind.KillWeak, 3, 100, "Goblin / Dave / Golem / Wolf / Dave Rider");
                case 1: return New("Gather coal and iron", WorldContractKind.GatherCoalIron, 20, 100, "Coal 0/20 · Iron 0/20");
                default: return New("Gather fir wood", WorldContractKind.GatherFirWood, 30, 100, "Fir Wood 0/30");
            }
        }

        private static WorldContract ChooseMedium(System.Random random)
        {
            switch (random.Next(4))
            {
                case 0: return New("Complete a Battle Totem", WorldContractKind.CompleteTotem, 1, 250, "Normal totem");
                case 1: return New("Defeat 3 moderate enemies", WorldContractKind.KillModerate, 3, 250, "Elemental / Wyvern / Crystal variants");
                case 2: return New("Gather adamantite", WorldContractKind.GatherAdamantite, 30, 250, "Adamantite 0/30");
                default: return New("Gather oak wood", WorldContractKind.GatherOakWood, 30, 250, "Oak Wood 0/30");
            }
        }

        private static WorldContract ChooseHard(System.Random random)
        {
            switch (random.Next(4))
            {
                case 0: return New("Complete an Epic Battle Totem", WorldContractKind.CompleteEpicTotem, 1, 600, "Epic totem");
                case 1: return New("Defeat 3 hard enemies", WorldContractKind.KillHard, 3, 600, "Prime / Ember / Shaman / Alpha / armored");
                case 2: return New("Gather obamium", WorldContractKind.GatherObamium, 40, 600, "Obamium 0/40");
                default: return New("Gather dark oak wood", WorldContractKind.GatherDarkOakWood, 60, 600, "Dark Oak Wood 0/60");
            }
        }

        private static WorldContract New(string title, WorldContractKind kind, int target, int reward, string summary)
        {
            return new WorldContract { Title = title, Kind = kind, Target = target, Reward = reward, Summary = summary };
        }

        /// <summary>
        /// Expected to be called repeatedly; each call also retries paying out any owed coins.
        /// </summary>
        internal static void TickInventory()
        {
            PayPendingRewards();
            // Gather progress is replaced, not added to, with the current inventory count, so it
            // can fall if items are used before the target is reached.
            if (Active.Count == 0 || InventoryUI.Instance?.cells == null) return;
            foreach (var contract in Active.Where(value => !value.Completed))
            {
                switch (contract.Kind)
                {
                    case WorldContractKind.GatherCoalIron:
                        contract.Progress = Count("coal"); contract.SecondaryProgress = Count("iron"); break;
                    case WorldContractKind.GatherFirWood: contract.Progress = Count("fir wood"); break;
                    case WorldContractKind.GatherAdamantite: contract.Progress = Count("adamantite"); break;
                    case WorldContractKind.GatherOakWood: contract.Progress = Count("oak wood"); break;
                    case WorldContractKind.GatherObamium: contract.Progress = Count("obamium"); break;
                    case WorldContractKind.GatherDarkOakWood: contract.Progress = Count("dark oak"); break;
                }
                TryComplete(contract);
            }
        }

        /// <summary>
        /// Sums stack amounts across every inventory cell whose item matches the token, counting
        /// negative amounts as 0.
        /// </summary>
        private static int Count(string token)
        {
            int result = 0;
            foreach (var cell in InventoryUI.Instance.cells)
            {
                var item = cell?.currentItem;
                if (item != null && MatchesGatherItem(item.name, token))
                    result += Mathf.Max(0, item.amount);
            }
            return result;
        }

        /// <summary>
        /// Known tokens match exact item names, ignoring case; iron also accepts Iron Ore and Iron
        /// Bar. Other tokens, such as adamantite and obamium, fall through to a substring match.
        /// </summary>
        private static bool MatchesGatherItem(string rawName, string token)
        {
            string name = (rawName ?? string.Empty).Trim();
            if (name.Length == 0) return false;
            if (string.Equals(token, "coal", StringComparison.OrdinalIgnoreCase))
                return string.Equals(name, "Coal", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(name, "Coal Ore", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(token, "iron", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "iron ore", StringComparison.OrdinalIgnoreCase))
                return string.Equals(name, "Iron", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(name, "Iron Ore", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(name, "Iron Bar", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(token, "oak wood", StringComparison.OrdinalIgnoreCase))
                return string.Equals(name, "Oak Wood", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(token, "fir wood", StringComparison.OrdinalIgnoreCase))
                return string.Equals(name, "Fir Wood", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(token, "dark oak", StringComparison.OrdinalIgnoreCase))
                return string.Equals(name, "Dark Oak Wood", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(name, "Dark Oak", StringComparison.OrdinalIgnoreCase);
            return name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The goblin achievement is checked on every client, while contract progress is counted
        /// only on the host.
        /// </summary>
        internal static void RecordKill(HitableMob hitable)
        {
            if (hitable?.mob == null || SuppressKills) return;
            // Counts each mob instance once, even if more than one kill path reports it.
            if (!CountedKills.Add(hitable.GetInstanceID())) return;
            string name = hitable.mob.mobType?.name ?? string.Empty;
            if (name.IndexOf("golden goblin", StringComparison.OrdinalIgnoreCase) >= 0)
                ReplayableAchievementService.Unlock("golden_touch");
            if (!LocalClient.serverOwner) return;
            bool armored = hitable.mob.GetComponent<ArmoredMobVisual>() != null;
            // An armored visual on the mob forces tier 4 whatever its name is.
            int tier = GetTier(name, armored);
            foreach (var contract in Active.Where(value => !value.Completed))
            {
                // Weak takes tier 1, moderate takes tiers 2 and 3, and hard takes tier 4. Any
                // other contract is skipped without marking progress dirty.
                if (contract.Kind == WorldContractKind.KillWeak && tier == 1) contract.Progress++;
                else if (contract.Kind == WorldContractKind.KillModerate && (tier == 2 || tier == 3)) contract.Progress++;
                else if (contract.Kind == WorldContractKind.KillHard && tier >= 4) contract.Progress++;
                else continue;
                progressDirty = true;
                TryComplete(contract);
            }
        }

        /// <summary>
        /// Kinds whose progress comes from the host; gather kinds are always computed locally and
        /// are never sent.
        /// </summary>
        private static bool Shared(WorldContractKind kind)
        {
            return kind == WorldContractKind.KillWeak || kind == WorldContractKind.KillModerate
                   || kind == WorldContractKind.KillHard || kind == WorldContractKind.CompleteTotem
                   || kind == WorldContractKind.CompleteEpicTotem;
        }

        /// <summary>
        /// Host only, and only when some active contract has a shared kind.
        /// </summary>
        internal static void TickHostSync()
        {
            if (!LocalClient.serverOwner || Active.Count == 0
                || !Active.Any(value => Shared(value.Kind))) return;
            // Sends at once after any progress change, and otherwise at least every 5 unscaled
            // seconds so late-joining peers catch up.
            if (!progressDirty && Time.unscaledTime < nextBroadcast) return;
            progressDirty = false;
            nextBroadcast = Time.unscaledTime + 5f;
            // Packet layout is day, seed, count, then one kind and progress pair per contract in
            // list order. ReceiveProgress reads it in exactly this order.
            using (var packet = new Packet(MpPackets.ContractProgress))
            {
                packet.Write(activeDay);
                packet.Write(activeSeed);
                packet.Write(Active.Count);
                foreach (var contract in Active)
                {
                    packet.Write((int)contract.Kind);
                    packet.Write(contract.Progress);
                }
                MpNet.ToAllPeers(packet);
            }
        }

        /// <summary>
        /// Runs on clients only; a read failure is logged and the rest of the packet is dropped.
        /// </summary>
        internal static void ReceiveProgress(Packet packet)
        {
            if (LocalClient.serverOwner) return;
            try
            {
                int day = packet.ReadInt(), seed = packet.ReadInt(), count = packet.ReadInt();
                if (count < 0 || count > 8 || GameManager.instance == null) return;
                // Builds the client's own contract list from its local day and seed, so the header
                // check compares like with like.
                Ensure(Mathf.Max(0, GameManager.instance.currentDay), GameManager.GetSeed());
                // Even on a mismatch every pair is still read to consume the packet. The
                // headerMatches test short-circuits first, so Active is never indexed out of
                // range.
                bool headerMatches = day == activeDay && seed == activeSeed && count == Active.Count;
                for (int index = 0; index < count; index++)
                {
                    int kind = packet.ReadInt(), progress = packet.ReadInt();
                    if (!headerMatches || (int)Active[index].Kind != kind || !Shared(Active[index].Kind)) continue;
                    var contract = Active[index];
                    if (contract.Completed) continue;
                    // Progress only moves up, to the larger of the local and host values, and is
                    // capped at 1000.
                    contract.Progress = Mathf.Clamp(Mathf.Max(contract.Progress, progress), 0, 1000);
                    TryComplete(contract);
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Rejected contract progress: " + exception.Message); }
        }

        /// <summary>
        /// Checks run from the highest tier down, so "goblin shaman" counts as 4 before "storm
        /// shaman" could match tier 2. Names with no match are tier 1.
        /// </summary>
        private static int GetTier(string name, bool armored)
        {
            name = (name ?? string.Empty).ToLowerInvariant();
            if (armored || name.Contains("prime") || name.Contains("ember")
                || name.Contains("goblin shaman") || name.Contains("alpha wolf")) return 4;
            if (name.Contains("wyvern") || name.Contains("black golem")
                || name.Contains("powder goblin") || name.Contains("crystal golem")) return 3;
            if (name.Contains("fire dave") || name.Contains("water dave")
                || name.Contains("lightning dave") || name.Contains("lighting dave")
                || name.Contains("storm shaman")) return 2;
            return 1;
        }

        /// <summary>
        /// Host only; each totem id counts once per seed, and the epic flag decides whether the
        /// normal or epic contract advances.
        /// </summary>
        internal static void RecordTotem(bool epic, int totemId)
        {
            if (!LocalClient.serverOwner || !CountedTotems.Add(totemId)) return;
            foreach (var contract in Active.Where(value => !value.Completed))
            {
                if (epic && contract.Kind == WorldContractKind.CompleteEpicTotem) contract.Progress++;
                else if (!epic && contract.Kind == WorldContractKind.CompleteTotem) contract.Progress++;
                else continue;
                progressDirty = true;
                TryComplete(contract);
            }
        }

        /// <summary>
        /// Coal and iron both need to reach Target. Example: coal 25 and iron 18 against 20 is not
        /// yet complete.
        /// </summary>
        private static void TryComplete(WorldContract contract)
        {
            if (contract.Completed) return;
            bool met = contract.Kind == WorldContractKind.GatherCoalIron
                ? contract.Progress >= contract.Target && contract.SecondaryProgress >= contract.Target
                : contract.Progress >= contract.Target;
            if (!met) return;
            contract.Completed = true;
            // Checked arithmetic throws instead of wrapping if the owed total would pass
            // int.MaxValue.
            PendingRewardCoins = checked(PendingRewardCoins + contract.Reward);
            PayPendingRewards();
            ReplayableAchievementService.RecordContractCompleted();
            ReforgedRuntime.Instance?.Notify(LocalizationService.Ui(
                "ui_contract_complete", GetLocalizedTitle(contract), contract.Reward), 4f);
        }

        internal static string GetLocalizedTitle(WorldContract contract)
        {
            if (contract == null) return string.Empty;
            switch (contract.Kind)
            {
                case WorldContractKind.KillWeak: return LocalizationService.Ui("contract_kill_weak");
                case WorldContractKind.GatherCoalIron: return LocalizationService.Ui("contract_gather_coal_iron");
                case WorldContractKind.GatherFirWood: return LocalizationService.Ui("contract_gather_fir");
                case WorldContractKind.CompleteTotem: return LocalizationService.Ui("contract_complete_totem");
                case WorldContractKind.KillModerate: return LocalizationService.Ui("contract_kill_moderate");
                case WorldContractKind.GatherAdamantite: return LocalizationService.Ui("contract_gather_adamantite");
                case WorldContractKind.GatherOakWood: return LocalizationService.Ui("contract_gather_oak");
                case WorldContractKind.CompleteEpicTotem: return LocalizationService.Ui("contract_complete_epic");
                case WorldContractKind.KillHard: return LocalizationService.Ui("contract_kill_hard");
                case WorldContractKind.GatherObamium: return LocalizationService.Ui("contract_gather_obamium");
                case WorldContractKind.GatherDarkOakWood: return LocalizationService.Ui("contract_gather_dark_oak");
                default: return contract.Title ?? string.Empty;
            }
        }

        /// <summary>
        /// Gives nothing while the player is missing or dead, or while tiered storage is frozen or
        /// mid-transaction; the debt stays for a later call.
        /// </summary>
        private static void PayPendingRewards()
        {
            if (PendingRewardCoins <= 0 || TieredStorage.CheckpointFrozen || TieredStorage.TransactionPending
                || PlayerMovement.Instance == null || PlayerMovement.Instance.dead)
                return;
            var coin = ItemManager.Instance?.allItems?.Values.FirstOrDefault(item =>
                item != null && string.Equals(item.name, "Coin", StringComparison.OrdinalIgnoreCase));
            if (coin == null || InventoryUI.Instance?.cells == null) return;
            // There is room if any cell is empty or holds a stackable coin stack below the coin's
            // max.
            bool room = InventoryUI.Instance.cells.Any(cell =>
                cell != null && (cell.currentItem == null
                                 || (cell.currentItem.id == coin.id && cell.currentItem.stackable
                                     && cell.currentItem.amount < coin.max)));
            if (!room) return;
            // Offers at most one full stack per call (1 if coins don't stack), so a large debt is
            // paid over several ticks.
            int offered = Math.Min(PendingRewardCoins, Math.Max(1, coin.stackable ? coin.max : 1));
            var reward = UnityEngine.Object.Instantiate(coin);
            reward.amount = offered;
            int remaining = InventoryUI.Instance.AddItemToInventory(reward);
            // The temporary coin copy is destroyed after its units are counted; only the
            // distributed amount is taken off the debt.
            PendingRewardCoins = RewardBalance(PendingRewardCoins, offered, remaining);
            UnityEngine.Object.Destroy(reward);
        }

        // The vanilla add-item API returns undistributed units. Exact integer arithmetic prevents
        // a partial or completely full inventory from paying the entire reward twice.
        internal static int RewardBalance(int owed, int offered, int remaining)
        {
            // Clamping remaining to the range 0..offered and distributed to the range 0..owed
            // keeps the result between 0 and owed. Example: owed 600, offered 600, remaining 200
            // gives distributed 400 and 200 still owed.
            int distributed = Math.Max(0, Math.Min(owed, offered - Math.Max(0, Math.Min(offered, remaining))));
            return owed - distributed;
        }
        /// <summary>
        /// Self-test of RewardBalance against five fixed cases, returning a summary string through
        /// details.
        /// </summary>
        internal static bool AuditRewardAccounting(out string details)
        {
            bool passed = RewardBalance(600, 600, 600) == 600
                          && RewardBalance(600, 600, 200) == 200
                          && RewardBalance(600, 100, 0) == 500
                          && RewardBalance(200, 200, 0) == 0
                          && RewardBalance(0, 0, 0) == 0;
            details = passed ? "5 reward debt checks passed (full, partial, chunked, paid, empty)"
                             : "Reward debt check failed";
            return passed;
        }

        /// <summary>
        /// Holds 0 or 3 contracts, in easy, medium, hard order, which the sync packet relies on.
        /// </summary>
        private static readonly List<WorldContract> Active = new List<WorldContract>(3);
        /// <summary>
        /// Instance ids of kills already counted; cleared on a seed change or a world reset.
        /// </summary>
        private static readonly HashSet<int> CountedKills = new HashSet<int>();
        private static readonly HashSet<int> CountedTotems = new HashSet<int>();
        private static int activeDay = -1;
        private static int activeSeed = int.MinValue;
        /// <summary>
        /// When set, RecordKill ignores every kill, achievement included.
        /// </summary>
        internal static bool SuppressKills;
        private static bool progressDirty;
        private static float nextBroadcast;
    }

    /// <summary>
    /// Runs before GameManager.Awake so a new game never inherits contracts, debts or sync timers
    /// from the last one.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "Awake")]
    internal static class WorldContractNewWorldPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix() { WorldContractService.ResetForNewWorld(); }
    }
}
