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
    // Blind posts: Slot is the seat, Cost the amount posted, IsActive whether it put the seat all-in,
    // Total the straddle's amount and Dead the part that does not count toward the bet.
    public static int SeatNumber(this BlindRecord post) => post.Slot;
    public static BlindKind GetKind(this BlindRecord post) => post.Kind;
    public static decimal Amount(this BlindRecord post) => post.Cost;
    public static decimal GetAmount(this BlindRecord post) => post.Cost;
    public static bool IsAllIn(this BlindRecord post) => post.IsActive;
    public static decimal PutInVoluntarily(this BlindRecord post) => post.Total;
    public static decimal GetStraddleAmount(this BlindRecord post) => post.Total;
    public static decimal GetDeadAmount(this BlindRecord post) => post.Dead;

    // Player actions: Repeats is the seat, Amount what left the stack, Fee the street total a raise
    // goes to, Rate what the raise added to the bet, IsEnabled whether the seat is all-in.
    public static int SeatNumber(this ActionRecord action) => action.Repeats;
    public static ActionType Action(this ActionRecord action) => action.Kind;
    public static ActionType GetActionType(this ActionRecord action) => action.Kind;
    public static decimal GetAmount(this ActionRecord action) => action.Amount;
    public static decimal RaiseFrom(this ActionRecord action) => action.Rate;
    public static decimal RaiseTo(this ActionRecord action) => action.Fee;
    public static decimal GetTotal(this ActionRecord action) => action.Fee;
    public static bool IsAllIn(this ActionRecord action) => action.IsEnabled;

    // Board deals: Area is the street, Residents the cards dealt, Visitors the whole board so far and
    // Level the board (run) index.
    public static TelraRo.Core.Model.Street Street(this StreetRecord deal) => deal.Area;
    public static int BoardIndex(this StreetRecord deal) => deal.Level;
    public static IReadOnlyList<Player> Cards(this StreetRecord deal) => deal.Visitors;

    // Uncalled bets returned: Count is the seat.
    public static int SeatNumber(this CountAmountRecord payout) => payout.Count;
    public static decimal GetAmount(this CountAmountRecord payout) => payout.Amount;

    // Amounts a seat collected as the client reported them: Quantity is the seat.
    public static int SeatNumber(this AmountRecord summary) => summary.Quantity;
    public static decimal GetAmount(this AmountRecord summary) => summary.Amount;

    // Cards shown: Index is the seat, Items the cards.
    public static int SeatNumber(this SequenceRecord shown) => shown.Index;
    public static int GetPlayerIndex(this SequenceRecord shown) => shown.Index;
    public static IReadOnlyList<Player> Cards(this SequenceRecord shown) => shown.Items;
    public static IReadOnlyList<Player> GetHoleCards(this SequenceRecord shown) => shown.Items;

    // Cards mucked: Id is the seat.
    public static int SeatNumber(this IdRecord mucked) => mucked.Id;

    // Wins: Quantity is the seat, Price the amount won and Discount the board (run) it was won on.
    public static int GetQuantity(this OrderLine line) => line.Quantity;
    public static decimal GetPrice(this OrderLine line) => line.Price;
    public static int GetDiscount(this OrderLine line) => line.Discount;
}
