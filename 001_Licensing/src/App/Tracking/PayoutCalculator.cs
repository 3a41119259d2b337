/*
 * Splits a hand's chips among players per board, working from a JSON state document and a
 * HandState. TrySplitPayout is the core: it builds side pots from committed amounts and scores
 * each board with HandRanker. It then either rescales the awards by per-board, per-pot nets from
 * ParseClientNets or deducts rake in proportion to each share. The other helpers read per-client
 * totals from the state, check allocations against those totals, reshape win lists to hit targets,
 * and test for winners or unassigned amounts. Win tuples are (client id, board index, amount)
 * throughout.
 */
using System;
using System.Linq;
using Licensing;
using Localization;

namespace App.Tracking {
  internal static class PayoutCalculator {
    /// <summary>
    /// Returns the sum of two optional integer properties on the first array entry whose id equals
    /// clientId. A missing property counts as 0, and no matching entry gives 0. Throws if the array
    /// property or an entry's id is absent.
    /// </summary>
    internal static long GetEntryTotal(System.Text.Json.JsonElement state, int clientId) {
      foreach (System.Text.Json.JsonElement entry in state.GetProperty(StringTable.GC()).EnumerateArray()) if (entry.GetProperty(StringTable.fd()).GetInt32() == clientId) {
        return (entry.TryGetProperty(StringTable.HB(), out System.Text.Json.JsonElement first) ? first.GetInt64() : 0L) + (entry.TryGetProperty(StringTable.Hb(), out System.Text.Json.JsonElement second) ? second.GetInt64() : 0L);
      }
      return 0L;
    }
    /// <summary>
    /// Sums gains per client. With requireEntry, clients whose entry total is 0 are skipped, and
    /// the whole result is null if any client's running sum would exceed its entry total.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<int, long> BuildAllocation(System.Text.Json.JsonElement state, System.Collections.Generic.List<(int, int, long)> gains, long total, bool requireEntry) {
      System.Collections.Generic.Dictionary<int, long> allocation = new System.Collections.Generic.Dictionary<int, long>();
      foreach ((int clientId, _, long amount) in gains) {
        long entryTotal = GetEntryTotal(state, clientId);
        if (!(requireEntry)) allocation[clientId] = allocation.GetValueOrDefault(key: clientId) + amount;
        else if (entryTotal != 0L) {
          if (allocation.GetValueOrDefault(key: clientId) + amount > entryTotal) return null;
          allocation[clientId] = allocation.GetValueOrDefault(key: clientId) + amount;
        }
      }
      long remainder = total - allocation.Values.Sum();
      // The allocated sum may fall short of total by at most a fifth of it, using integer
      // division. For example, total 1000 accepts sums from 800 to 1000, and anything above total
      // is rejected.
      if (remainder < 0L || remainder > total / 5L) return null;
      return allocation;
    }
    /// <summary>
    /// Reshapes wins so each client's amounts sum to its target, where a client without a target
    /// gets 0. Returns the list ordered by board, then client.
    /// </summary>
    internal static System.Collections.Generic.List<(int, int, long)> SpreadWinnings(System.Collections.Generic.List<(int, int, long)> wins, System.Collections.Generic.IReadOnlyDictionary<int, long> targets) {
      System.Collections.Generic.List<(int, int, long)> result = new System.Collections.Generic.List<(int, int, long)>();
      foreach (int clientId in wins.Select(static win => win.Item1).Concat(targets.Keys).Distinct()) {
        (int, int, long)[] group = wins.Where(win => win.Item1 == clientId).OrderByDescending(static win => win.Item3).ToArray();
        // The shortfall or excess is applied to the client's largest win first. Each win is
        // clamped at zero and the rest carries on to the next one. For example, wins 50 and 30
        // with target 20 give missing -60: the first win drops to 0, absorbing 50, and the
        // remaining -10 cuts the second to 20.
        long missing = targets.GetValueOrDefault(clientId) - group.Sum(static win => win.Item3);
        // A client with a target but no wins gets a zero placeholder on board 0, so a positive
        // target still has a slot to land in.
        if (group.Length == 0) group = (group.Prepend((clientId, 0, 0L))).ToArray();
        for (int i = 0; i < group.Length && missing != 0L; i++) {
          long adjusted = Math.Max(group[i].Item3 + missing, 0L);
          missing -= adjusted - group[i].Item3;
          group[i] = (group[i].Item1, group[i].Item2, adjusted);
        }
        result.AddRange(group.Where(static win => win.Item3 > 0L));
      }
      return (result.OrderBy(static win => win.Item2).ThenBy(static win => win.Item1)).ToList();
    }
    /// <summary>
    /// Returns true at the first entry with a non-empty winners array, or the first pot result
    /// whose flag is JSON true. Returns false when the entries property is missing or is not an
    /// array.
    /// </summary>
    internal static bool HasAnyWinner(System.Text.Json.JsonElement state) {
      if (!state.TryGetProperty(StringTable.HC(), out System.Text.Json.JsonElement entries) || entries.ValueKind != System.Text.Json.JsonValueKind.Array) return false;
      foreach (System.Text.Json.JsonElement entry in entries.EnumerateArray()) {
        if (entry.TryGetProperty(StringTable.Hc(), out System.Text.Json.JsonElement winners) && winners.ValueKind == System.Text.Json.JsonValueKind.Array && winners.GetArrayLength() > 0) return true;
        if (entry.TryGetProperty(StringTable.HD(), out System.Text.Json.JsonElement pots) && pots.ValueKind == System.Text.Json.JsonValueKind.Array) foreach (System.Text.Json.JsonElement pot in pots.EnumerateArray()) if (pot.TryGetProperty(StringTable.Hd(), out System.Text.Json.JsonElement results) && results.ValueKind == System.Text.Json.JsonValueKind.Array) foreach (System.Text.Json.JsonElement result in results.EnumerateArray()) if (result.TryGetProperty(StringTable.HE(), out System.Text.Json.JsonElement flag) && flag.ValueKind == System.Text.Json.JsonValueKind.True) return true;
      }
      return false;
    }
    /// <summary>
    /// For each entry with both an amount and a pots array, adds how far the amount exceeds the sum
    /// of its pot values, never below zero. A total above a fifth of total is dropped to 0; for
    /// example, total 500 keeps 80 but turns 120 into 0.
    /// </summary>
    internal static long GetCappedPenalty(System.Text.Json.JsonElement state, long total) {
      long unassigned = 0L;
      if (state.TryGetProperty(StringTable.HC(), out System.Text.Json.JsonElement entries) && entries.ValueKind == System.Text.Json.JsonValueKind.Array) foreach (System.Text.Json.JsonElement entry in entries.EnumerateArray()) if (entry.TryGetProperty(StringTable.gt(), out System.Text.Json.JsonElement amount) && entry.TryGetProperty(StringTable.HD(), out System.Text.Json.JsonElement pots) && pots.ValueKind == System.Text.Json.JsonValueKind.Array) {
        long assigned = 0L;
        foreach (System.Text.Json.JsonElement pot in pots.EnumerateArray()) assigned += pot.GetProperty(StringTable.He()).GetInt64();
        unassigned += Math.Max(amount.GetInt64() - assigned, 0L);
      }
      if (unassigned > total / 5L) return 0L;
      return unassigned;
    }
    /// <summary>
    /// Builds one list of pot values per entry. Returns null if the entries array or any entry's
    /// pots array is missing, or if there are no entries.
    /// </summary>
    internal static System.Collections.Generic.List<System.Collections.Generic.List<long>> ParseClientNets(System.Text.Json.JsonElement state) {
      if (!state.TryGetProperty(StringTable.HC(), out System.Text.Json.JsonElement entries) || entries.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
      System.Collections.Generic.List<System.Collections.Generic.List<long>> nets = new System.Collections.Generic.List<System.Collections.Generic.List<long>>();
      ClientNetList result;
      foreach (System.Text.Json.JsonElement entry in entries.EnumerateArray()) {
        if (!entry.TryGetProperty(StringTable.HD(), out System.Text.Json.JsonElement pots) || pots.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
        nets.Add((pots.EnumerateArray().Select(static pot => pot.GetProperty(StringTable.He()).GetInt64())).ToList());
      }
      if (nets.Count == 0) return null;
      result = new ClientNetList(nets);
      // ValuesByIndex is keyed by client id and holds that client's GetEntryTotal. TrySplitPayout
      // reads it only when this concrete type is passed in.
      if (state.TryGetProperty(StringTable.GC(), out System.Text.Json.JsonElement clients) && clients.ValueKind == System.Text.Json.JsonValueKind.Array) foreach (System.Text.Json.JsonElement client in clients.EnumerateArray()) if (client.TryGetProperty(StringTable.fd(), out System.Text.Json.JsonElement clientId)) result.ValuesByIndex[clientId.GetInt32()] = GetEntryTotal(state, clientId.GetInt32());
      return result;
    }
    /// <summary>
    /// A list of per-board pot values that also carries an id-to-total map. TrySplitPayout
    /// type-tests for this class before reading that map.
    /// </summary>
    internal sealed class ClientNetList : System.Collections.Generic.List<System.Collections.Generic.List<long>> {
      public readonly System.Collections.Generic.Dictionary<int, long> ValuesByIndex = new System.Collections.Generic.Dictionary<int, long>();
      public ClientNetList(System.Collections.Generic.IEnumerable<System.Collections.Generic.List<long>> nets) : base(nets) { }
    }
    /// <summary>
    /// Fails with a why message when no contender remains, a board has fewer than five cards, a
    /// needed hole-card set is missing, or nobody showed. appliedRake stays equal to rake unless
    /// the client-net path succeeds.
    /// </summary>
    internal static bool TrySplitPayout(HandState hand, long rake, System.Collections.Generic.List<System.Collections.Generic.List<long>> clientNets, TelraRo.Core.Model.GameType gameType, bool hiLo, out System.Collections.Generic.List<(int, int, long)> wins, out long appliedRake, out string why) {
      wins = new System.Collections.Generic.List<(int, int, long)>(); why = null; appliedRake = rake;
      System.Collections.Generic.Dictionary<(int, int), long> shares = new System.Collections.Generic.Dictionary<(int, int), long>();
      System.Collections.Generic.List<(int, int, long, long, bool, System.Collections.Generic.List<int>)> awards = new System.Collections.Generic.List<(int, int, long, long, bool, System.Collections.Generic.List<int>)>();
      // Splits amount evenly into shares, giving the remainder to winners[0], which is the lowest
      // id because callers sort. It also logs the award for the client-net reconciliation.
      void Award(int boardIndex, int potIndex, long boardShare, long amount, bool isLow, System.Collections.Generic.List<int> winners) {
        long each = amount / winners.Count;
        long odd = amount - each * winners.Count;
        foreach (int winner in winners) {
          shares[(winner, boardIndex)] = shares.GetValueOrDefault((winner, boardIndex)) + each + (winner == winners[0] ? odd : 0L);
        }
        awards.Add((boardIndex, potIndex, boardShare, amount, isLow, winners));
      }
      System.Collections.Generic.List<int> contenders = (hand.Seats.Where(player => !hand.Folded.Contains(player))).ToList();
      if (contenders.Count == 0) { why = StringTable.HF(); return false; }
      long contributed = hand.Seats.Sum(player => hand.Committed.GetValueOrDefault(player));
      int boardCount = hand.Boards.Count;
      // A lone contender takes everything committed, on board 0, with no scoring.
      if (contenders.Count == 1) {
        shares[(contenders[0], 0)] = contributed;
      } else {
        for (int board = 0; board < boardCount; board++) {
          if (hand.Boards[board].Count < 5) {
            why = boardCount <= 1 ? StringTable.Hf() : $"{StringTable.HG()}{board + 1}{StringTable.Hg()}";
            return false;
          }
        }
        System.Collections.Generic.Dictionary<(int, int), long> highScores = new System.Collections.Generic.Dictionary<(int, int), long>();
        System.Collections.Generic.Dictionary<(int, int), long> lowScores = new System.Collections.Generic.Dictionary<(int, int), long>();
        System.Collections.Generic.List<int> shown = new System.Collections.Generic.List<int>();
        foreach (int player in contenders) {
          if (!hand.HoleCards.TryGetValue(player, out System.Collections.Generic.List<Card> cards)) {
            // Only with several boards may a contender without hole cards be skipped, and only
            // when the client nets report a zero total for it.
            if (boardCount > 1 && clientNets is ClientNetList nets && nets.ValuesByIndex.TryGetValue(player, out long playerNet) && playerNet == 0L) continue;
            why = boardCount > 1 ? StringTable.Hh() : StringTable.HH();
            return false;
          }
          shown.Add(player);
          for (int board = 0; board < boardCount; board++) {
            highScores[(player, board)] = HandRanker.ScoreBestHand(gameType, cards, hand.Boards[board]);
            if (hiLo) {
              long lowScore = HandRanker.ScoreLowHand(cards, hand.Boards[board]);
              // A negative low score means no qualifying low, so that player stays out of the low
              // half.
              if (lowScore >= 0L) lowScores[(player, board)] = lowScore;
            }
          }
        }
        if (shown.Count == 0) { why = StringTable.HI(); return false; }
        System.Collections.Generic.List<(long, System.Collections.Generic.List<int>)> pots = new System.Collections.Generic.List<(long, System.Collections.Generic.List<int>)>();
        long previousLevel = 0L;
        // Each distinct positive commitment level, in ascending order, forms a layer, and potSize
        // is what all seats add between the previous level and this one. For example, commitments
        // 100, 300 and 300 give layers of 300 (3×100) and 400 (2×200). Folded seats pay in but are
        // never eligible.
        foreach (long level in hand.Seats.Select(player => hand.Committed.GetValueOrDefault(player)).Where(static amount => amount > 0L).Distinct().OrderBy(static amount => amount)) {
          long potSize = hand.Seats.Sum(player => Math.Min(hand.Committed.GetValueOrDefault(player), level) - Math.Min(hand.Committed.GetValueOrDefault(player), previousLevel));
          previousLevel = level;
          System.Collections.Generic.List<int> eligible = (shown.Where(player => hand.Committed.GetValueOrDefault(player) >= level)).ToList();
          // If no shown player reached this level, every shown player competes for the layer.
          if (eligible.Count == 0) eligible = shown;
          // Adjacent layers with identical eligible lists merge into one pot.
          if (pots.Count > 0 && pots[pots.Count - 1].Item2.SequenceEqual(eligible))
            pots[pots.Count - 1] = (pots[pots.Count - 1].Item1 + potSize, eligible);
          else
            pots.Add((potSize, eligible));
        }
        for (int pot = 0; pot < pots.Count; pot++) {
          (long potSize, System.Collections.Generic.List<int> eligible) = pots[pot];
          for (int board = 0; board < boardCount; board++) {
            // Extra chips go to lower boards first; for example, 101 over two boards gives 51 and
            // 50.
            long boardShare = potSize / boardCount + (board < potSize % boardCount ? 1 : 0);
            System.Collections.Generic.List<int> lowEligible = (eligible.Where(player => lowScores.ContainsKey((player, board)))).ToList();
            // The low half rounds down, so the high half gets the odd chip: 51 splits into low 25
            // and high 26.
            long lowShare = lowEligible.Count > 0 ? boardShare / 2L : 0L;
            long highShare = boardShare - lowShare;
            long bestHigh = eligible.Max(player => highScores[(player, board)]);
            Award(board, pot, boardShare, highShare, false, (eligible.Where(player => highScores[(player, board)] == bestHigh)).OrderBy(static player => player).ToList());
            if (lowShare > 0L) {
              long bestLow = lowEligible.Max(player => lowScores[(player, board)]);
              Award(board, pot, boardShare, lowShare, true, (lowEligible.Where(player => lowScores[(player, board)] == bestLow)).OrderBy(static player => player).ToList());
            }
          }
        }
        int potCount = pots.Count;
        // Client nets are used only when their shape matches boards × pots; otherwise the code
        // falls through to the proportional rake path.
        if (clientNets != null && clientNets.Count == boardCount && clientNets.All(boardNets => boardNets.Count == potCount)) {
          System.Collections.Generic.Dictionary<(int, int), long> reported = new System.Collections.Generic.Dictionary<(int, int), long>();
          bool consistent = true;
          long collected = 0L;
          foreach ((int awardBoard, int awardPot, long boardShare, long amount, bool isLow, System.Collections.Generic.List<int> winners) in awards) {
            long net = clientNets[awardBoard][awardPot];
            // Each net must lie between boardShare minus max(boardShare/5, 1) and boardShare, plus
            // 1 when there are several boards. One net outside that range abandons the whole
            // client-net path.
            if (net > boardShare + (boardCount > 1 ? 1 : 0) || net < boardShare - Math.Max(boardShare / 5L, 1L)) {
              consistent = false;
              break;
            }
            // The net is scaled by this award's fraction of boardShare. The high part is taken as
            // net minus the low part, so high and low always add up to net. For example, net 90
            // with boardShare 100 split 50/50 pays 45 and 45.
            long paid = boardShare == 0L ? (isLow ? 0L : net) : isLow ? (long)((decimal)net * (decimal)amount / (decimal)boardShare) : net - (long)((decimal)net * (decimal)(boardShare - amount) / (decimal)boardShare);
            // Rake is counted once per board and pot, through the high award only.
            if (!isLow) collected += boardShare - net;
            long each = paid / winners.Count;
            long odd = paid - each * winners.Count;
            for (int i = 0; i < winners.Count; i++) {
              (int, int) key = (winners[i], awardBoard);
              // Unlike Award, the odd chips are spread one at a time over the first winners.
              reported[key] = reported.GetValueOrDefault(key) + each + (i < odd ? 1 : 0);
            }
          }
          if (consistent) {
            wins = (reported.OrderBy(static entry => entry.Key.Item2).ThenBy(static entry => entry.Key.Item1).Where(static entry => entry.Value > 0L).Select(static entry => (entry.Key.Item1, entry.Key.Item2, entry.Value))).ToList();
            appliedRake = collected;
            return true;
          }
        }
      }
      long awarded = shares.Values.Sum();
      long deducted = 0L;
      System.Collections.Generic.Dictionary<(int, int), long> netShares = new System.Collections.Generic.Dictionary<(int, int), long>();
      foreach (var (key, amount) in shares.OrderBy(static entry => entry.Key.Item2).ThenBy(static entry => entry.Key.Item1)) {
        // The rake is cut in proportion to each share, in board-then-client order. For example,
        // rake 10 over shares 70 and 30 cuts 7 and 3.
        long cut = awarded > 0L ? rake * amount / awarded : 0L;
        netShares[key] = amount - cut;
        deducted += cut;
      }
      // Chips lost to integer rounding come off the largest net share.
      if (deducted < rake && netShares.Count > 0) {
        (int, int) largest = netShares.OrderByDescending(static entry => entry.Value).First().Key;
        netShares[largest] -= rake - deducted;
      }
      // Only positive shares are kept.
      wins = (netShares.Where(static entry => entry.Value > 0L).Select(static entry => (entry.Key.Item1, entry.Key.Item2, entry.Value))).ToList();
      return true;
    }
  }
}
