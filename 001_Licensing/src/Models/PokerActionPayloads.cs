using TelraRo.Core.Model;
using Licensing;
using System;
using System.Collections.Generic;

namespace Models;

public sealed record ActionRecord(int Repeats, ActionType Kind, decimal Amount, decimal Fee, decimal Rate, bool IsEnabled) : RecordBase;

/// <summary>
/// Equality uses the Items list's own Equals rather than comparing elements.
/// </summary>
public sealed record SequenceRecord(int Index, IReadOnlyList<Player> Items) : RecordBase;

public sealed record IdRecord(int Id) : RecordBase;
