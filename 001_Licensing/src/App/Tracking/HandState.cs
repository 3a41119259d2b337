using Licensing;
using TelraRo.Core.Model;

namespace App.Tracking;

/// <summary>
/// What HandParser knows of the hand in progress at one table. Seats are the parser's own
/// (counted from 0) and amounts are in chips.
/// </summary>
internal sealed class HandState
{
    public bool Started { get; set; }
    public bool Broken { get; set; }
    public bool HasCollected { get; set; }
    public string? HandId { get; set; }
    public string? LastMessage { get; set; }
    public string? FailReason { get; set; }
    public HashSet<string>? UnknownMessages { get; set; }

    /// <summary>The local time of the first deal.</summary>
    public DateTime? StartTime { get; set; }

    /// <summary>Seats dealt into the hand, in deal order.</summary>
    public List<int> Seats { get; } = new();
    public HashSet<int> Folded { get; } = new();
    public HashSet<int> AllIn { get; } = new();
    public HashSet<int> AnnouncedSeats { get; } = new();
    public HashSet<int> Shown { get; } = new();

    public Dictionary<int, long> StartStacks { get; } = new();
    public Dictionary<int, long> KnownStacks { get; } = new();
    public Dictionary<int, long> StreetBets { get; } = new();
    public Dictionary<int, long> Committed { get; } = new();
    public Dictionary<int, long> TopUps { get; } = new();
    public Dictionary<int, long> TopUpsAtStart { get; } = new();
    public Dictionary<int, List<Card>> HoleCards { get; } = new();

    /// <summary>The hand's events, held back until the hand ends.</summary>
    public List<EntityBase> Events { get; } = new();

    /// <summary>Board 0 is the main board and is there from the start.</summary>
    public List<List<Card>> Boards { get; } = new() { new List<Card>() };

    /// <summary>-1 until the button is known.</summary>
    public int Button { get; set; } = -1;
    public int SmallBlindSeat { get; set; } = -1;
    public int BigBlindSeat { get; set; } = -1;
    public long CurrentBet { get; set; }

    /// <summary>The largest live blind, the bet to call when the cards are dealt.</summary>
    public long InitialBet { get; set; }

    /// <summary>The chips each seat posted before the deal, and the order they first posted in.</summary>
    public Dictionary<int, BlindPostState> BlindPosts { get; } = new();
    public List<int> BlindOrder { get; } = new();
}

/// <summary>What one seat posted before the deal, summed over its posts.</summary>
internal sealed class BlindPostState
{
    public BlindKind Kind { get; set; }
    public bool IsBlind { get; set; }
    public bool IsExtra { get; set; }
    public long BlindAmount { get; set; }
    public long ExtraAmount { get; set; }
    public long OtherAmount { get; set; }
    public long LiveTotal { get; set; }
    public long DeadTotal { get; set; }
    public int Count { get; set; }
}

/// <summary>A seat's player as the table last named it, and the stack last seen there.</summary>
internal sealed class SeatProfile
{
    public string Name { get; set; } = string.Empty;
    public long Stack { get; set; }
}
