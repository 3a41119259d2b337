using TelraRo.Core.Model;
using Licensing;

namespace App.Tracking;

public static partial class HandRanker
{
    /// <summary>
    /// Scores the best five cards (see Describe for the score). Omaha hands use exactly two hole
    /// cards and three board cards; other games any five of all the cards. Fills best5, when given,
    /// with the cards chosen. Returns -1 when no five cards can be made.
    /// </summary>
    private static long EvaluateBestCards(GameType gameType, IReadOnlyList<Card> holeCards, IReadOnlyList<Card> boardCards, Card[]? best5)
    {
        var hands = gameType is GameType.Omaha or GameType.Omaha4 or GameType.Omaha5 or GameType.Omaha6
            ? from hole in Choose(holeCards, 2) from board in Choose(boardCards, 3) select hole.Concat(board).ToArray()
            : Choose(holeCards.Concat(boardCards).ToList(), 5);

        var best = -1L;
        foreach (var hand in hands)
        {
            var score = Describe(hand).Item1;
            // Strictly greater keeps the first of equal hands.
            if (score <= best) continue;
            best = score;
            hand.CopyTo(best5 ?? hand, 0);
        }
        return best;
    }

    /// <summary>Every k-card subset, in index order, each as a fresh array.</summary>
    private static IEnumerable<Card[]> Choose(IReadOnlyList<Card> cards, int k, int from = 0)
    {
        if (k == 0)
        {
            yield return [];
            yield break;
        }
        for (var i = from; i <= cards.Count - k; i++)
            foreach (var rest in Choose(cards, k - 1, i + 1))
                yield return [cards[i], .. rest];
    }
}
