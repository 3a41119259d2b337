using System.Linq;
using TelraRo.Core.Model;
using Licensing;
using Localization;

namespace App.Tracking;

/// <summary>
/// Best-5-of-N hand evaluator. Score is comparable across calls — higher score wins.
/// Score encoding (Category * 15^5 + k0*15^4 + k1*15^3 + k2*15^2 + k3*15 + k4),
/// where the K_i’s are base-15 encodings of the 5-card primary ordering.
/// Aces count high (14) in hand descriptions and low (1) in the low-hand evaluator.
/// </summary>
public static partial class HandRanker
{
    /// <summary>
    /// Evaluates the best hand of a player for the current game type.
    /// </summary>
    /// <param name="gameType">Current game type; affects hand evaluation.</param>
    /// <param name="holeCards">Cards belonging to a given player.</param>
    /// <param name="boardCards">Cards revealed so far on the table.</param>
    /// <returns>value indicating the hand's relative strength and a human-readable description.</returns>
    public static (long, string) EvaluateBestHand(GameType gameType, IReadOnlyList<Card> holeCards, IReadOnlyList<Card> boardCards)
    {
        var set = new Card[5];
        var score = EvaluateBestCards(gameType, holeCards, boardCards, set);

        // A negative score means no five-card set was chosen, and set is left unfilled, so
        // Describe must not run on it.
        if (score >= 0) return Describe(set);

        return (-1, StringTable.GetString461());
    }

    internal static long ScoreBestHand(GameType gameType, IReadOnlyList<Card> holeCards, IReadOnlyList<Card> boardCards) =>
        EvaluateBestCards(gameType, holeCards, boardCards, null);


    /// <summary>
    /// Evaluate the best low hand (five distinct ranks of eight or lower) and list its ranks.
    /// </summary>
    /// <param name="holeCards"></param>
    /// <param name="boardCards"></param>
    /// <returns></returns>
    public static (long, string)? EvaluateLowHand(IReadOnlyList<Card> holeCards, IReadOnlyList<Card> boardCards)
    {
        Span<int> bestRanks = stackalloc int[5];
        var score = ScoreLowHand(holeCards, boardCards, bestRanks);
        // No qualifying low hand returns null; FormatHandSummary substitutes fallback text.
        if (score < 0) return default;

        var parts = new string[5];
        for (var i = 0; i < 5; i++)
            parts[i] = bestRanks[i] == 1 ? StringTable.GetString462() : bestRanks[i].ToString();

        return (score, string.Join(',', parts));
    }

    internal static long ScoreLowHand(IReadOnlyList<Card> holeCards, IReadOnlyList<Card> boardCards)
    {
        Span<int> bestRanks = stackalloc int[5];
        return ScoreLowHand(holeCards, boardCards, bestRanks);
    }


    /// <summary>
    /// Describe the best hand for the specific GameType and, when multiline,
    /// append the best low hand.
    /// </summary>
    /// <param name="gameType"></param>
    /// <param name="multiline"></param>
    /// <param name="holeCards"></param>
    /// <param name="boardCards"></param>
    /// <returns></returns>
    public static string FormatHandSummary(GameType gameType, bool multiline, IReadOnlyList<Card> holeCards, IReadOnlyList<Card> boardCards)
    {
        var describe = EvaluateBestHand(gameType, holeCards, boardCards).Item2;
        if (!multiline) return describe;

        var low = EvaluateLowHand(holeCards, boardCards)?.Item2
                    ?? StringTable.GetString465();

        return StringTable.GetString463() + describe + StringTable.GetString464() + low;
    }

    /// <summary>
    /// Core evaluator. Returns Score and writes the 5 ranks used in best hand.
    /// </summary>
    private static long ScoreLowHand(
        IReadOnlyList<Card> holeCards,
        IReadOnlyList<Card> boardCards,
        Span<int> bestRanks // out param
    )
    {
        // This needs five board cards and two hole cards, and each five-card set uses exactly two
        // hole cards and three board cards. Fewer cards, or no valid set at all, returns -1.
        if (boardCards.Count < 5
            || holeCards.Count < 2
           )
            return -1; // not enough cards

        var n = holeCards.Count;
        var m = boardCards.Count;

        var best = -1L;

        Span<int> cur = stackalloc int[5];

        for (var i = 0; i < n; i++)
        for (var j = i + 1; j < n; j++)
        for (var b0 = 0; b0 < m; b0++)
        for (var b1 = b0 + 1; b1 < m; b1++)
        for (var b2 = b1 + 1; b2 < m; b2++)
        {
            cur[0] = ToRank(holeCards[i]);
            cur[1] = ToRank(holeCards[j]);
            cur[2] = ToRank(boardCards[b0]);
            cur[3] = ToRank(boardCards[b1]);
            cur[4] = ToRank(boardCards[b2]);

            // Guard: skip if any rank is above eight or two cards share a rank.
            var used = 0;
            var valid = true;
            foreach (var r in cur)
            {
                // The bitmask marks ranks already seen; a second card of the same rank or any rank
                // above eight makes the five cards unusable as a low hand.
                if (r > 8 || ((used & (1 << r)) != 0))
                {
                    valid = false;
                    break;
                }

                used |= 1 << r;
            }

            if (!valid) continue;

            // Sorting high to low before encoding makes the highest card the most significant
            // digit, so hands compare by their top card first, then the next.
            cur.Sort(static (a, b) => b.CompareTo(a)); // descending

            // Encode as base-9 digits; lower hands get higher scores.
            long k = 0;
            foreach (var t in cur) k = k * 9 + t;
            // Ranks run 1..8 with no repeats, so k is at most the base-9 value of 8,7,6,5,4, below
            // 9^5 = 59,049, and the score stays positive. Example: 8,7,6,5,4 gives k = 57,460 and
            // score 1,589, while 5,4,3,2,1 scores higher.
            var score = 59_049 - k;

            // Strictly greater keeps the first combination found among equal scores; bestRanks is
            // written only when a new best appears.
            if (score <= best) continue;

            best = score;
            cur.CopyTo(bestRanks);
        }

        return best;
    }

    /// <summary>
    /// An ace (14) counts as 1 here, so it can only help a low hand.
    /// </summary>
    private static int ToRank(Card card) => card.GetRank() == 14 ? 1 : card.GetRank();

    private static (long, string) Describe(Card[] best)
    {
        var groups = best
            .GroupBy(c => c.GetRank())
            .Select(g => (r: g.Key, n: g.Count()))
            .OrderByDescending(g => g.n)
            .ThenByDescending(g => g.r)
            .ToList();
        var isFlush = best.All(c => c.GetSuit() == best[0].GetSuit());

        var primary = groups.Select(g => g.r).OrderByDescending(r => r).ToList();
        var straightLow = 0;
        if (primary.Count == 5)
        {
            if (primary[0] - primary[4] == 4)
                straightLow = primary[0];
            else if (primary[0] == 14 && primary[1] == 5 && primary[4] == 2) // A-2-3-4-5
                straightLow = 5;
        }

        int category;
        string desc;
        // groups are ordered by count, then rank, so for two pair the higher pair comes first,
        // then the lower pair, then the kicker.
        var tiebreaker = groups.Select(g => g.r).ToList();
        if (straightLow > 0 && isFlush)
        {
            category = 8;
            // A straight is ranked only by its top card, so a wheel (5) sorts below a six-high
            // straight.
            tiebreaker = [straightLow];
            // Math.Max keeps the wheel's bottom index at 2, since 5 - 4 = 1 would pick
            // RankNames[1]. For straightLow 9 this names RankNames[5] to RankNames[9].
            desc = StringTable.GetString466() + RankNames[System.Math.Max(2, straightLow - 4)] + StringTable.GetString155() + RankNames[straightLow];
            if (straightLow == 14)
                desc = StringTable.GetString467();
        }
        else if (groups[0].n == 4)
        {
            category = 7;
            desc = StringTable.GetString468() + FormatHighRank(groups[0].r);
        }
        else if (groups[0].n == 3 && groups[1].n == 2)
        {
            category = 6;
            desc = StringTable.GetString469() + FormatHighRank(groups[0].r) + StringTable.GetString470() + FormatHighRank(groups[1].r);
        }
        else if (isFlush)
        {
            category = 5;
            desc = StringTable.GetString471() + RankNames[primary[0]] + StringTable.GetString472();
        }
        else if (straightLow > 0)
        {
            category = 4;
            tiebreaker = [straightLow];
            desc = StringTable.GetString473() + RankNames[System.Math.Max(2, straightLow - 4)] + StringTable.GetString155() + RankNames[straightLow];
        }
        else if (groups[0].n == 3)
        {
            category = 3;
            desc = StringTable.GetString474() + FormatHighRank(groups[0].r);
        }
        else if (groups[0].n == 2 && groups[1].n == 2)
        {
            category = 2;
            desc = StringTable.GetString475() + FormatHighRank(groups[0].r) + StringTable.GetString476() + FormatHighRank(groups[1].r);
        }
        else if (groups[0].n == 2)
        {
            category = 1;
            desc = StringTable.GetString477() + FormatHighRank(groups[0].r);
        }
        else
        {
            category = 0;
            desc = StringTable.GetString478() + RankNames[primary[0]];
        }

        // Pack into a single long: Category*15^5 + ks…
        long score = category;
        foreach (var t in tiebreaker)
            score = score * 15 + t;
        // Shorter tiebreaker lists are padded to five base-15 digits, so every category takes the
        // same scale. Example: a straight to 9 packs as 4*15^5 + 9*15^4.
        for (var i = tiebreaker.Count; i < 5; i++)
            score *= 15;

        return (score, desc);
    }

    /// <summary>
    /// Rank 6 uses a separate whole string instead of the name plus suffix.
    /// </summary>
    private static string FormatHighRank(int r) => r != 6 ? RankNames[r] + StringTable.GetString459() : StringTable.GetString460();

    /// <summary>
    /// Indexed directly by rank 2..14; entries 0 and 1 only fill the slots so the indices line up.
    /// </summary>
    private static readonly string[] RankNames =
    [
        StringTable.GetString26(),
        StringTable.GetString26(),
        StringTable.GetString479(),
        StringTable.GetString480(),
        StringTable.GetString481(),
        StringTable.GetString482(),
        StringTable.GetString483(),
        StringTable.GetString484(),
        StringTable.GetString485(),
        StringTable.GetString486(),
        StringTable.GetString487(),
        StringTable.GetString488(),
        StringTable.GetString489(),
        StringTable.GetString490(),
        StringTable.GetString491(),
    ];
}
