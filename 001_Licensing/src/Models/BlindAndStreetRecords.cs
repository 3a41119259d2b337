using TelraRo.Core.Model;
using Licensing;
using System.Collections.Generic;

namespace Models;

/// <summary>
/// StraddleTotal and Dead default to zero when omitted.
/// </summary>
public sealed record BlindRecord(
    int Seat,
    BlindKind Kind,
    decimal Posted,
    bool WentAllIn,
    decimal StraddleTotal = 0m,
    decimal Dead = 0m) : RecordBase;

public sealed record UncalledBetRecord(int Seat, decimal Amount) : RecordBase;

public sealed record CollectedRecord(int Seat, decimal Amount) : RecordBase;

/// <summary>
/// Equality compares the card lists with their own Equals, not element by element.
/// </summary>
public sealed record StreetRecord(
    Street DealtStreet,
    IReadOnlyList<Card> DealtCards,
    IReadOnlyList<Card> BoardCards,
    int RunIndex = 0) : RecordBase;
