using System;
using System.Collections.Generic;
using App.Tracking;
using Licensing;
using TelraRo.Core.Model;

namespace Models;

// The events HandParser makes from one table's messages and HandProcessor follows. Seat numbers
// count from 1 and amounts are in money, both already converted by Units. Id is the table's id.

/// <summary>
/// Pot, amount to call and stack caps while a hand runs; Caps is compared element by element by
/// the parser, not by this record's equality.
/// </summary>
public sealed record HandSnapshot(decimal Pot, decimal ToCall, IReadOnlyList<decimal> Caps);

/// <summary>A null snapshot clears the one sent before.</summary>
public sealed record SnapshotEvent(string Id, HandSnapshot? Snapshot) : EntityBase(Id);

/// <summary>Sent when the hero's turn to act starts or ends.</summary>
public sealed record TurnEvent(string Id, bool IsHeroTurn) : EntityBase(Id);

/// <summary>The hero's seat and hole cards; no cards when only the seat is known.</summary>
public sealed record SeatCardsEvent(string Id, int Seat, IReadOnlyList<Card> Cards) : EntityBase(Id);

/// <summary>
/// Opens a finished hand for HandProcessor: the hand's other events follow it. LocalTime is the
/// hand's start on the local clock, when it is known; Timestamp is when this event was made.
/// </summary>
public sealed record HandCompletedEvent(
    string Id,
    string? HandId,
    DateTime? LocalTime,
    string TableName,
    GameType GameType,
    decimal SmallBlind,
    decimal BigBlind,
    decimal Ante,
    int MaxSeats,
    int ButtonSeat,
    IReadOnlyList<SeatShare> Seats,
    bool IsVariant) : EntityBase(Id)
{
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;

    public string? Currency { get; init; }
}

/// <summary>Closes a finished hand; Rake is what the pot kept.</summary>
public sealed record PotTotalEvent(string Id, decimal Rake) : EntityBase(Id);

/// <summary>A hand that could not be followed; it is dropped.</summary>
public sealed record ErrorEvent(string Id, string Message) : EntityBase(Id);

/// <summary>LiveAmount is the part that counts toward the bet; null when all of it does.</summary>
public sealed record BlindPostedEvent(string Id, int Seat, BlindKind Kind, decimal Amount, decimal? LiveAmount) : EntityBase(Id);

/// <summary>
/// Board cards dealt on board (run) Board, counted from 0; a new extra board starts with the first
/// SharedCount cards of board 0.
/// </summary>
public sealed record DealEvent(string Id, IReadOnlyList<Card> Cards, int Board, int SharedCount) : EntityBase(Id)
{
    public int RunIndex => Board;
}

/// <summary>Amount is the increment for bets and calls and the street total for raises.</summary>
public sealed record ActionEvent(string Id, int Seat, ActionType ActionType, decimal Amount) : EntityBase(Id);

/// <summary>A seat that sat out the showdown without showing: its cards are mucked.</summary>
public sealed record SittingOutEvent(string Id, int Seat) : EntityBase(Id);

/// <summary>The feed lost the tracker with this ordinal (its poker client went away).</summary>
public sealed record TrackerRemoved(int Ordinal) : EntityBase;
