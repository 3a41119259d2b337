using Licensing;
using TelraRo.Core.Model;

namespace App.Tracking;

/// <summary>
/// A finished hand, as HandProcessor returns it: its seats, the records of its play in order, and
/// its boards. The hand-history formatter, the log writer, the hand selection and the net
/// calculator read it; the methods below are the names they read it by.
/// </summary>
public sealed class GameRound
{
    public string HandId { get; set; } = string.Empty;

    /// <summary>When the hand was played, in UTC.</summary>
    public DateTime PlayedAt { get; set; }

    public string TableName { get; set; } = string.Empty;
    public string? Currency { get; set; }
    public string? TournamentId { get; set; }
    public GameType GameType { get; set; }

    /// <summary>Hi/lo: the pot is split between the best high and the best low hand.</summary>
    public bool IsHiLo { get; set; }

    public decimal SmallBlind { get; set; }
    public decimal BigBlind { get; set; }
    public decimal Ante { get; set; }
    public int MaxSeats { get; set; }
    public int ButtonSeat { get; set; }
    public int? HeroSeat { get; set; }
    public string? HeroName { get; set; }
    public List<HandSeat> Seats { get; set; } = new();

    /// <summary>Blinds, actions, board deals, returns, showdown and wins, in play order.</summary>
    public List<RecordBase> Events { get; } = new();

    /// <summary>The main board.</summary>
    public List<Card> Board { get; } = new();

    /// <summary>Every run of the board, the main board first.</summary>
    public List<List<Card>> BoardRuns { get; } = new();

    public decimal TotalPot { get; set; }
    public decimal Rake { get; set; }
    public bool WentToShowdown { get; set; }

    public DateTime HandStartedAt => PlayedAt;
    public DateTime StartTime => PlayedAt;
    public string PokerSiteHandId => HandId;
    public int ButtonSeatNumber => ButtonSeat;

    public List<RecordBase> Actions() => Events;
    public List<RecordBase> GetRecords() => Events;
    public List<RecordBase> GetEvents() => Events;
    public bool UsedRunItTwice() => IsHiLo;
    public List<List<Card>> Boards() => BoardRuns;
    public List<Card> BoardFull() => Board;
    public List<Card> GetHoldemVisibleBoard() => Board;
    public int? HeroSeatNumber() => HeroSeat;

    /// <summary>The board runs that have cards.</summary>
    public List<List<Card>> GetActiveVisibleBoards() => BoardRuns.Where(run => run.Count > 0).ToList();

    /// <summary>Throws when no seat has that number.</summary>
    public HandSeat GetSeat(int seatNumber) => Seats.First(seat => seat.Seat == seatNumber);
}
