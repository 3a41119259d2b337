using Licensing;
using TelraRo.Core.Model;

namespace App.Tracking;

/// <summary>
/// One seat of a finished hand: who sat there, what they held and how the hand ended for them.
/// The read-only members are the names the formatter, selection and net calculator read it by.
/// </summary>
public sealed class HandSeat
{
    public int Seat { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal StartingStack { get; set; }
    public bool IsButton { get; set; }
    public bool IsSmallBlind { get; set; }
    public bool IsBigBlind { get; set; }
    public bool HasInvested { get; set; }
    public IReadOnlyList<Card>? HoleCards { get; set; }
    public SeatOutcome Outcome { get; set; }
    public Street FoldedOn { get; set; }
    public string? HandDescription { get; set; }
    public decimal Winnings { get; set; }

    public int SeatNumber => Seat;
    public int PlayerIndex => Seat;
    public string PlayerName => Name;

    public Street FoldStreet() => FoldedOn;
    public bool PutMoneyInPot() => HasInvested;
    public decimal GetAmount() => Winnings;
    public IReadOnlyList<Card>? GetHoleCards() => HoleCards;
    public void SetHoleCards(IReadOnlyList<Card>? cards) => HoleCards = cards;
}
