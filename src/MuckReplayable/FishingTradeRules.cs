/*
 * Timing and validation rules for fishing bites, aquatic attack cooldowns and serial-numbered
 * trade offers, plus a self-check that exercises them. Window turns a received bite message into a
 * local bite time and a last reel time. TradeGate decides each trade request once and replays that
 * answer. MatchesTrade pairs a pending offer with its acknowledgement. AuditRegression runs fixed
 * cases against all of these and reports PASS or the first failing label.
 */
using System;

namespace MuckReforged;

internal static class FishingTradeRules
{
    internal const float BiteWindow = 4f;
    internal const float TransitMargin = 0.15f;
    internal const float TradeCooldown = 0.75f;

    /// <summary>
    /// Rejects NaN and both infinities, and every timing input below passes through it first.
    /// </summary>
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal static bool RunHitReaction(bool fisherman) => !fisherman;

    internal static float AttackInterval(float attackSpeed)
    {
        // Non-finite speed gets the slowest interval. Otherwise speed is floored at 0.1 and the
        // result at 0.5, so 0 or negative speeds give 10, a speed of 1 gives 1, and a speed of 10
        // gives 0.5.
        if (!Finite(attackSpeed)) return 10f;
        return Math.Max(0.5f, 1f / Math.Max(0.1f, attackSpeed));
    }

    internal sealed class TradeGate
    {
        private int lastSerial;
        private int lastOffer;
        private bool lastAccepted;
        private float nextAllowed = float.NegativeInfinity;

        /// <summary>
        /// Invalid input returns false without touching state. A repeated serial replays the stored
        /// answer only for the same offer, and older serials are refused. A new serial is recorded
        /// and accepted only when eligible and past the cooldown, and only acceptances push the
        /// cooldown out. For example, an accept at 10 sets the next allowed time to 10.75, so
        /// serial 2 at 10.1 is denied and stays denied on replay, while serial 3 at 11 passes.
        /// </summary>
        internal bool Decide(int serial, int offer, float now, bool eligible)
        {
            if (serial <= 0 || offer < 0 || offer > 3 || !Finite(now)) return false;
            if (serial == lastSerial) return offer == lastOffer && lastAccepted;
            if (serial < lastSerial) return false;

            lastSerial = serial;
            lastOffer = offer;
            lastAccepted = eligible && now >= nextAllowed;
            if (lastAccepted) nextAllowed = now + TradeCooldown;
            return lastAccepted;
        }
    }

    /// <summary>
    /// A pending serial of zero or less never matches, and the 0-or-1 pattern applies to status
    /// only.
    /// </summary>
    internal static bool MatchesTrade(int pendingSerial, int pendingOffer,
                                      int serial, int offer, int status) =>
        pendingSerial > 0 && pendingSerial == serial && pendingOffer == offer &&
        offer is >= 0 and <= 3 && status is 0 or 1;

    internal static bool Window(float receivedAt, float rtt, float delay,
                                out float bite, out float end)
    {
        bite = end = receivedAt;
        if (!Finite(receivedAt) || !Finite(rtt) || !Finite(delay) ||
            rtt < 0f || rtt > 8f || delay < 4f || delay > 9f) return false;
        // The bite is moved earlier by half the round trip. For example, receivedAt 100.05, rtt
        // 0.1 and delay 6 give bite 106 and end 100.05+6+4-0.1-0.15 = 109.8, so the last reel
        // lands at 109.85, before 110.
        bite = receivedAt + Math.Max(0f, delay - rtt * .5f);
        // Reserve the return transit so the last visible reel input reaches the host in time.
        end = receivedAt + delay + 4f - rtt - (rtt > 0f ? TransitMargin : 0f);
        // With rtt 8 and delay 4, bite 100 is later than end 99.85, so the window is refused.
        return end > bite;
    }

    internal static bool AuditRegression(out string details)
    {
        var checks = 0;
        // Counts every check and throws its label on failure, and the catch below turns that into
        // the FAIL text.
        void Check(bool result, string label)
        {
            checks++;
            if (!result) throw new InvalidOperationException(label);
        }
        try
        {
            Check(!RunHitReaction(true) && RunHitReaction(false),
                  "fisherman suppresses only AI hit reaction");
            float bite, end;
            foreach (var rtt in new[] { 0f, .1f, .4f, 1f, 2f })
            {
                Check(Window(100 + rtt * .5f, rtt, 6f, out bite, out end), "window exists");
                Check(Math.Abs(bite - (106f)) < .001f, "bite matches host clock");
                Check(end + rtt * .5f <= 110.001f, "last visible reel reaches host before expiry");
            }
            foreach (var rtt in new[] { -1f, 9f, float.NaN, float.PositiveInfinity })
                Check(!Window(100f, rtt, 6f, out bite, out end), "invalid RTT rejected");
            // Splits the round trip into unequal send and receive legs. For example, send 0.05 and
            // receive 0.8 give bite 106.375 and end 109.8, which reach the host at 106.425 and
            // 109.85.
            foreach (var send in new[] { .05f, .35f, .8f })
                foreach (var receive in new[] { .05f, .35f, .8f })
                {
                    Check(Window(100 + receive, send + receive, 6f, out bite, out end), "asymmetric window exists");
                    Check(bite + send >= 106f && end + send <= 110f,
                          "asymmetric reel stays inside host window");
                }
            Check(!Window(100f, 8f, 4f, out bite, out end), "unusable window rejected");
            Check(!Window(100f, .1f, float.NaN, out bite, out end) &&
                  !Window(float.PositiveInfinity, .1f, 6f, out bite, out end), "nonfinite timing rejected");
            Check(AttackInterval(1f) == 1f && AttackInterval(10f) == .5f &&
                  AttackInterval(0f) == 10f && AttackInterval(float.NaN) == 10f,
                  "aquatic client/server cooldown boundaries");
            var gate = new TradeGate();
            Check(gate.Decide(1, 0, 10f, true), "first offer accepted");
            Check(gate.Decide(1, 0, 10.1f, true), "same request returns same result");
            Check(!gate.Decide(1, 1, 10.1f, true), "changed replay offer rejected");
            Check(!gate.Decide(2, 0, 10.1f, true), "rapid request explicitly denied");
            Check(!gate.Decide(2, 0, 11f, true), "denied replay stays denied after cooldown");
            Check(gate.Decide(3, 0, 11f, true), "new request succeeds after cooldown");
            Check(!gate.Decide(1, 0, 12f, true), "old serial rejected");
            Check(!gate.Decide(4, 0, 12f, false), "out of range/dead/unavailable rejected");
            Check(!gate.Decide(0, 0, 12f, true), "invalid serial rejected");
            Check(MatchesTrade(5, 2, 5, 2, 0) && MatchesTrade(5, 2, 5, 2, 1),
                "accept and reject correlate");
            Check(!MatchesTrade(6, 2, 5, 2, 1) && !MatchesTrade(5, 2, 5, 3, 1) &&
                  !MatchesTrade(0, -1, 5, 2, 1) && !MatchesTrade(5, 2, 5, 2, 2),
                "stale/duplicate/malformed ack ignored");
            details = $"PASS: {checks} fisherman/fishing/trade regressions";
            return true;
        }
        catch (Exception ex) { details = "FAIL: " + ex.Message; return false; }
    }
}
