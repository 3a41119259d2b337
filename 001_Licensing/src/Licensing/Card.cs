using Localization;

namespace Licensing;

/// <summary>
/// A playing card, made from the rank and suit characters of the card tables (see HandParser.ToCard).
/// Cards with the same rank and suit are equal.
/// </summary>
public readonly record struct Card(char Rank, char Suit)
{
    /// <summary>
    /// 2 to 14, ace high: the rank's place in the rank characters, which run from the deuce up.
    /// </summary>
    public int GetRank() => StringTable.GetString592().IndexOf(Rank) + 2;

    public char GetSuit() => Suit;

    public override string ToString() => $"{Rank}{Suit}";
}
