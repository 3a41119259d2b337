using TelraRo.Core.Model;
using Licensing;
using System;
using System.Collections.Generic;

namespace Models;

public sealed record ActionRecord(int Seat, ActionType Kind, decimal Amount, decimal StreetTotal, decimal RaiseBy, bool WentAllIn) : RecordBase;

/// <summary>
/// Equality uses the HoleCards list's own Equals rather than comparing elements.
/// </summary>
public sealed record ShownCardsRecord(int Seat, IReadOnlyList<Card> HoleCards) : RecordBase;

public sealed record MuckedCardsRecord(int Seat) : RecordBase;
