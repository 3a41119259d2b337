namespace App.Tracking;

/// <summary>
/// A seat of a finished hand as HandCompletedEvent carries it: seat number from 1, player name and
/// the stack the seat started the hand with, in money.
/// </summary>
public sealed record SeatShare(int Seat, string Name, decimal Stack);
