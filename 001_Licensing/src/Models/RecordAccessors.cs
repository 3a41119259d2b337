using System.Collections.Generic;
using Licensing;
using TelraRo.Core.Model;

namespace Models;

/// <summary>
/// The names the hand-history formatter, the net calculator and the hand selection read a finished
/// hand's records by. The records' seat numbers count from 1.
/// </summary>
public static class RecordAccessors
{
    // Blind posts: StraddleTotal is the straddle's amount and Dead the part that does not count
    // toward the bet.
    public static int SeatNumber(this BlindRecord post) => post.Seat;
    public static BlindKind GetKind(this BlindRecord post) => post.Kind;
    public static decimal Amount(this BlindRecord post) => post.Posted;
    public static decimal GetAmount(this BlindRecord post) => post.Posted;
    public static bool IsAllIn(this BlindRecord post) => post.WentAllIn;
    public static decimal GetStraddleAmount(this BlindRecord post) => post.StraddleTotal;
    public static decimal GetDeadAmount(this BlindRecord post) => post.Dead;

    // Player actions: Amount is what left the stack, StreetTotal the street total a raise goes to,
    // RaiseBy what the raise added to the bet.
    public static int SeatNumber(this ActionRecord action) => action.Seat;
    public static ActionType Action(this ActionRecord action) => action.Kind;
    public static ActionType GetActionType(this ActionRecord action) => action.Kind;
    public static decimal GetAmount(this ActionRecord action) => action.Amount;
    public static decimal RaiseTo(this ActionRecord action) => action.StreetTotal;
    public static decimal GetTotal(this ActionRecord action) => action.StreetTotal;
    public static bool IsAllIn(this ActionRecord action) => action.WentAllIn;

    // Board deals: BoardCards is the whole board so far and RunIndex the board (run) index.
    public static TelraRo.Core.Model.Street Street(this StreetRecord deal) => deal.DealtStreet;
    public static int BoardIndex(this StreetRecord deal) => deal.RunIndex;
    public static IReadOnlyList<Card> Cards(this StreetRecord deal) => deal.BoardCards;

    // Uncalled bets returned.
    public static int SeatNumber(this UncalledBetRecord payout) => payout.Seat;
    public static decimal GetAmount(this UncalledBetRecord payout) => payout.Amount;

    // Amounts a seat collected as the client reported them.
    public static int SeatNumber(this CollectedRecord summary) => summary.Seat;
    public static decimal GetAmount(this CollectedRecord summary) => summary.Amount;

    // Cards shown.
    public static int SeatNumber(this ShownCardsRecord shown) => shown.Seat;
    public static int GetPlayerIndex(this ShownCardsRecord shown) => shown.Seat;
    public static IReadOnlyList<Card> Cards(this ShownCardsRecord shown) => shown.HoleCards;
    public static IReadOnlyList<Card> GetHoleCards(this ShownCardsRecord shown) => shown.HoleCards;

    // Cards mucked.
    public static int SeatNumber(this MuckedCardsRecord mucked) => mucked.Seat;
}
