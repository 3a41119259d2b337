/*
 * Narrows Omaha hands dealt more than four hole cards down to four, so the hand can then be
 * treated as four-card Omaha. Each seat with extra cards has every four-card subset tried,
 * preferring one whose best two-card scores on each flopped board equal those of the full holding,
 * weighed against other players' shown cards; with no flop a starting-hand heuristic picks
 * instead. EquityMatrix scores each card pair on each board once, so subsets compare cheaply.
 * Shown-cards records are then rewritten to match the seats, and the game type is changed last.
 */
using App.Tracking;
using TelraRo.Core.Model;
using Models;
using Hand = App.Tracking.GameRound;

namespace Licensing;

public static class HandSelection
{
    public static bool IsOmaha(Hand hand)
    {
        // Omaha4 counts too, so four-card hands pass through and are left unchanged by the
        // card-count checks below.
        return hand.GameType is GameType.Omaha or GameType.Omaha4 or GameType.Omaha5 or GameType.Omaha6;
    }

    public static void SelectOmahaHands(Hand hand)
    {
        if (!IsOmaha(hand))
        {
            return;
        }

        // With no active visible boards the single hold'em board is used, so one-board hands are
        // still handled.
        var boards = hand.GetActiveVisibleBoards();
        if (boards.Count <= 0)
        {
            boards = new List<List<Card>> { hand.GetHoldemVisibleBoard() };
        }

        // Boards under three cards are dropped, so shown hands are compared only on boards with a
        // flop.
        var nonEmptyBoards = boards.Where(static board => board.Count >= 3).ToList();

        var omahaFourBestByPlayer = new Dictionary<int, IReadOnlyList<Card>>();

        // When a player has several shown-cards records, the last one wins.
        foreach (var record in hand.GetRecords())
        {
            if (record is ShownCardsRecord entry)
            {
                omahaFourBestByPlayer[entry.GetPlayerIndex()] = entry.GetHoleCards();
            }
        }

        // Per player, maps each board and high/low key to the best score another shown player
        // reached there, where this player tied or beat it.
        var omaha4PerBoardByPlayer = BuildOmahaFourPerBoard(omahaFourBestByPlayer, nonEmptyBoards,
            hand.IsHiLo);

        foreach (var seat in hand.Seats)
        {
            var row = seat.GetHoleCards();
            // Hands of four cards or fewer, and seats with no hole cards, are left as they are.
            if (row is not { Count: > 4 })
            {
                continue;
            }

            seat.SetHoleCards(ChooseBestHand(row, boards, hand.IsHiLo,
                omaha4PerBoardByPlayer.GetValueOrDefault(seat.PlayerIndex)));
        }

        for (var recordIndex = 0; recordIndex < hand.GetRecords().Count; recordIndex++)
        {
            if (hand.GetRecords()[recordIndex] is ShownCardsRecord entry && entry.GetHoleCards() is { Count: > 4 })
            {
                // A player's action that was already narrowed takes priority, so the cached record
                // ends up with the same four cards. The record is copied and replaced, not changed
                // in place.
                var copy = entry with { HoleCards = hand.GetSeat(entry.GetPlayerIndex()).GetHoleCards() ??
                    ChooseBestHand(entry.GetHoleCards(), boards, hand.IsHiLo,
                        omaha4PerBoardByPlayer.GetValueOrDefault(entry.GetPlayerIndex())) };
                hand.GetRecords()[recordIndex] = copy;
            }
        }

        // Set only after every seat and record has four or fewer cards, and only for Omaha
        // hands.
        hand.GameType = GameType.Omaha4;
    }

    /// <summary>
    /// Four or fewer cards are copied back; with no board of three or more cards the preflop
    /// heuristic chooses. Otherwise each subset is ranked by a tuple compared in order: won keys
    /// matched or beaten, won keys matched, all keys matched, rank sum. Ties keep the earliest
    /// subset, and chosen cards keep input order.
    /// </summary>
    public static List<Card> ChooseBestHand(IReadOnlyList<Card> cards,
        IReadOnlyList<List<Card>> boards, bool includeLow = false,
        IReadOnlyDictionary<(int BoardIndex, bool IsLow), long>? won = null)
    {
        var nonEmptyBoards = boards.Where(static board => board.Count >= 3).ToList();

        if (cards.Count <= 4)
        {
            return cards.ToList();
        }

        if (nonEmptyBoards.Count == 0)
        {
            return SelectPreflopHand(cards);
        }

        var matrix = new EquityMatrix(cards, nonEmptyBoards, includeLow);
        var allIndexes = new int[cards.Count];
        for (var i = 0; i < allIndexes.Length; i++)
        {
            allIndexes[i] = i;
        }

        // A subset reaching the full holding's value on a key loses nothing there.
        var fullScores = matrix.ComputeGroupScores(allIndexes);
        int[]? bestUsedIndexes = null;
        // Any subset's wonCount is at least zero, so the first subset always replaces this start
        // value and bestUsedIndexes is set.
        var bestHandScore = (-1, -1, -1, -1);

        foreach (var usedIndexes in GenerateOmaha4Combos(cards.Count, 4))
        {
            var perBoard = matrix.ComputeGroupScores(usedIndexes);
            var wonCount = 0;
            var wonMatches = 0;
            var exactMatches = 0;

            foreach (var (key, fullScore) in fullScores)
            {
                var matches = perBoard[key] == fullScore;
                if (matches)
                {
                    exactMatches++;
                }

                if (won is not null && won.TryGetValue(key, out var wonScore))
                {
                    if (matches)
                    {
                        wonMatches++;
                    }

                    if (matches || perBoard[key] > wonScore)
                    {
                        wonCount++;
                    }
                }
            }

            var rankSum = 0;
            foreach (var index in usedIndexes)
            {
                rankSum += cards[index].GetRank();
            }

            var score = (wonCount, wonMatches, exactMatches, rankSum);
            if (score.CompareTo(bestHandScore) > 0)
            {
                bestHandScore = score;
                bestUsedIndexes = usedIndexes;
            }
        }

        return [.. bestUsedIndexes!.Select(index => cards[index])];
    }

    /// <summary>
    /// Best score of one shown hand per board and high/low key, using all its cards.
    /// </summary>
    private static Dictionary<(int BoardIndex, bool IsLow), long> EvaluateOmahaFourBestAction(
        IReadOnlyList<Card> cards, List<List<Card>> boards, bool includeLow)
    {
        var allIndexes = new int[cards.Count];
        for (var i = 0; i < allIndexes.Length; i++)
        {
            allIndexes[i] = i;
        }

        return new EquityMatrix(cards, boards, includeLow).ComputeGroupScores(allIndexes);
    }

    /// <summary>
    /// A key is stored only where the player's score is non-negative and at least the others' best,
    /// and the stored value is that best; lost keys are omitted. With one shown player the best
    /// defaults to -1. Every dictionary is built from the same boards and includeLow, so
    /// other.Value[key] always finds the key.
    /// </summary>
    private static Dictionary<int, IReadOnlyDictionary<(int BoardIndex, bool IsLow), long>> BuildOmahaFourPerBoard(
        Dictionary<int, IReadOnlyList<Card>> omahaFourBestByPlayer,
        List<List<Card>> boards, bool includeLow)
    {
        var result = new Dictionary<int, IReadOnlyDictionary<(int BoardIndex, bool IsLow), long>>();
        if (boards.Count == 0 || omahaFourBestByPlayer.Count == 0)
        {
            return result;
        }

        var scoresByPlayer = omahaFourBestByPlayer.ToDictionary(static pair => pair.Key,
            pair => EvaluateOmahaFourBestAction(pair.Value, boards, includeLow));

        foreach (var playerIndex in omahaFourBestByPlayer.Keys)
        {
            var perBoard = new Dictionary<(int BoardIndex, bool IsLow), long>();
            foreach (var (key, score) in scoresByPlayer[playerIndex])
            {
                var bestOtherScore = scoresByPlayer
                    .Where(other => other.Key != playerIndex)
                    .Select(other => other.Value[key])
                    .DefaultIfEmpty(-1L)
                    .Max();

                if (score >= 0 && score >= bestOtherScore)
                {
                    perBoard[key] = bestOtherScore;
                }
            }

            result[playerIndex] = perBoard;
        }

        return result;
    }

    /// <summary>
    /// Starts from the first four cards and moves only to a subset with a strictly higher score.
    /// </summary>
    private static List<Card> SelectPreflopHand(IReadOnlyList<Card> cards)
    {
        var bestHandScore = double.NegativeInfinity;
        int[] bestUsedIndexes = [0, 1, 2, 3];

        foreach (var usedIndexes in GenerateOmaha4Combos(cards.Count, 4))
        {
            var score = ScoreStartingHand(usedIndexes.Select(index => cards[index]).ToList());
            if (score > bestHandScore)
            {
                bestHandScore = score;
                bestUsedIndexes = usedIndexes;
            }
        }

        return [.. bestUsedIndexes.OrderBy(static index => index).Select(index => cards[index])];
    }

    /// <summary>
    /// Average rank, plus bonuses for pairs and exactly two of a suit, minus penalties for three or
    /// more of a rank or suit, plus gap bonuses, minus 4 per isolated card. Example 14 and 13 of
    /// one suit, 12 and 11 of another: 12.5, suits add 7 and 6.4, ranks 1,11,12,13,14 give gaps
    /// 10,1,1,1 worth 12, total 37.9.
    /// </summary>
    private static double ScoreStartingHand(List<Card> cards)
    {
        var score = cards.Sum(static card => card.GetRank()) / 4d;

        foreach (var group in cards.GroupBy(static card => card.GetRank()))
        {
            if (group.Count() == 2)
            {
                score += 10d + group.Key * 0.5;
            }
            else if (group.Count() >= 3)
            {
                score -= 8d;
            }
        }

        foreach (var group in cards.GroupBy(static card => card.GetSuit()))
        {
            var count = group.Count();
            if (count == 2)
            {
                score += 4d + (group.Max(static card => card.GetRank()) == 14
                    ? 3d
                    : group.Max(static card => card.GetRank()) / 5d);
            }
            else if (count == 3)
            {
                score -= 3d;
            }
            else if (count == 4)
            {
                score -= 6d;
            }
        }

        var ranks = cards.Select(static card => card.GetRank()).Distinct().OrderBy(static rank => rank).ToList();
        // Rank 14 is also entered as 1, so it counts toward low gaps beside a 2 or 3.
        if (ranks.Contains(14))
        {
            ranks.Insert(0, 1);
        }

        var isolatedCount = 0;
        // A rank is isolated only when it appears once and no other listed rank, including the
        // added 1, lies within three of it.
        foreach (var rank in cards.Select(static card => card.GetRank()).Distinct())
        {
            if (ranks.Count(other => IsStraightNeighbor(rank, other)) == 0 &&
                cards.Count(card => card.GetRank() == rank) == 1)
            {
                isolatedCount++;
            }
        }

        for (var i = 1; i < ranks.Count; i++)
        {
            score += (ranks[i] - ranks[i - 1]) switch
            {
                1 => 4d,
                2 => 2.5,
                3 => 1d,
                _ => 0d,
            };
        }

        return score - isolatedCount * 4;
    }

    /// <summary>
    /// 14 and 1 are never neighbours, since the 1 is only the copy of 14 added above.
    /// </summary>
    private static bool IsStraightNeighbor(int rank, int other)
    {
        return other != rank && Math.Abs(other - rank) <= 3 &&
            !(rank == 14 && other == 1) && !(rank == 1 && other == 14);
    }

    /// <summary>
    /// Yields every ascending k-index subset of 0..n-1 in lexicographic order, e.g. n = 5 gives
    /// [0,1,2,3], [0,1,2,4], [0,1,3,4], [0,2,3,4], [1,2,3,4]; each is a clone callers may keep.
    /// </summary>
    private static IEnumerable<int[]> GenerateOmaha4Combos(int n, int k)
    {
        var c = Enumerable.Range(0, k).ToArray();

        for (;;)
        {
            yield return (int[])c.Clone();

            var i = k - 1;
            // Finds the rightmost position below its highest value n - k + i; when none remains,
            // the last subset was yielded.
            while (i >= 0 && c[i] == n - k + i)
            {
                i--;
            }

            if (i < 0)
            {
                break;
            }

            c[i]++;
            for (var j = i + 1; j < k; j++)
            {
                // Later positions restart as consecutive values, keeping the array ascending.
                c[j] = c[j - 1] + 1;
            }
        }
    }

    /// <summary>
    /// Each subset's score is then just a maximum over its six pairs.
    /// </summary>
    private sealed class EquityMatrix
    {
        private readonly int _boardCount;
        private readonly bool _includeLow;
        private readonly long[,,] _highScores;
        private readonly long[,,] _lowScores;

        public EquityMatrix(IReadOnlyList<Card> cards, List<List<Card>> boards, bool includeLow)
        {
            var cardCount = cards.Count;
            _boardCount = boards.Count;
            _includeLow = includeLow;
            // Only entries with first < second are filled, so ComputeGroupScores needs ascending
            // indexes.
            _highScores = new long[_boardCount, cardCount, cardCount];
            _lowScores = new long[_boardCount, cardCount, cardCount];

            var pair = new Card[2];
            for (var boardIndex = 0; boardIndex < _boardCount; boardIndex++)
            {
                for (var first = 0; first < cardCount; first++)
                {
                    for (var second = first + 1; second < cardCount; second++)
                    {
                        pair[0] = cards[first];
                        pair[1] = cards[second];
                        _highScores[boardIndex, first, second] =
                            HandRanker.ScoreBestHand(GameType.Omaha4, pair, boards[boardIndex]);
                        _lowScores[boardIndex, first, second] =
                            includeLow ? HandRanker.ScoreLowHand(pair, boards[boardIndex]) : -1L;
                    }
                }
            }
        }

        /// <summary>
        /// Per board, takes the best high score over all pairs of the given indexes and, only when
        /// low is included, the best low score; a board where no pair scored keeps -1.
        /// </summary>
        public Dictionary<(int BoardIndex, bool IsLow), long> ComputeGroupScores(int[] indexes)
        {
            var perBoard = new Dictionary<(int BoardIndex, bool IsLow), long>();
            for (var boardIndex = 0; boardIndex < _boardCount; boardIndex++)
            {
                var highScore = -1L;
                var lowScore = -1L;
                for (var first = 0; first < indexes.Length; first++)
                {
                    for (var second = first + 1; second < indexes.Length; second++)
                    {
                        highScore = Math.Max(highScore, _highScores[boardIndex, indexes[first], indexes[second]]);
                        if (_includeLow)
                        {
                            lowScore = Math.Max(lowScore, _lowScores[boardIndex, indexes[first], indexes[second]]);
                        }
                    }
                }

                perBoard[(boardIndex, false)] = highScore;
                if (_includeLow)
                {
                    perBoard[(boardIndex, true)] = lowScore;
                }
            }

            return perBoard;
        }
    }
}
