using TelraRo.Core.Model;
using Licensing;
using System.Collections.Generic;

namespace Models;

/// <summary>
/// Total and Dead default to zero when omitted.
/// </summary>
public sealed record BlindRecord(
    int Slot,
    BlindKind Kind,
    decimal Cost,
    bool IsActive,
    decimal Total = 0m,
    decimal Dead = 0m) : RecordBase;

public sealed record CountAmountRecord(int Count, decimal Amount) : RecordBase;

public sealed record AmountRecord(int Quantity, decimal Amount) : RecordBase;

/// <summary>
/// Equality compares the player lists with their own Equals, not element by element.
/// </summary>
public sealed record StreetRecord(
    Street Area,
    IReadOnlyList<Player> Residents,
    IReadOnlyList<Player> Visitors,
    int Level = 0) : RecordBase;
