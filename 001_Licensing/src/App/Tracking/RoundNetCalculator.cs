using Licensing;
using Models;
using TelraRo.Core.Model;
using BlindPost = Models.BlindRecord;
using Payout = Models.UncalledBetRecord;
using PlayerAction = Models.ActionRecord;
using RoundEnd = Models.StreetRecord;
using RoundSummary = Models.CollectedRecord;

namespace App.Tracking;

// The hero's net result of one hand; null when the hero's seat is unknown.
public static class RoundNetCalculator {
  /// <summary>
  /// Events of other seats are skipped. streetBet is the running amount on the current street
  /// and is folded into committed at each RoundEnd.
  /// </summary>
  public static decimal? ComputeNet(GameRound round) {
    int? hero = round.HeroSeatNumber();
    if (!hero.HasValue) return null;
    int heroSeat = hero.Value;

    decimal committed = 0m, streetBet = 0m, paidOut = 0m;
    foreach (RecordBase item in round.GetEvents()) {
      switch (item) {
        case BlindPost blind:
          if (blind.SeatNumber() != heroSeat) break;
          // Antes go straight to committed and never count toward the street bet.
          if (blind.GetKind() == BlindKind.Ante) {
            committed += blind.GetAmount();
            break;
          }
          committed += blind.GetDeadAmount();
          // A straddle with an amount replaces the street bet. Other blinds add only their live
          // part, because the dead part was already committed.
          if (blind.GetKind() == BlindKind.Straddle && blind.GetStraddleAmount() > 0m) streetBet = blind.GetStraddleAmount();
          else streetBet += blind.GetAmount() - blind.GetDeadAmount();
          break;
        case PlayerAction action:
          if (action.SeatNumber() != heroSeat) break;
          ActionType type = action.GetActionType();
          if (type is ActionType.Call or ActionType.Bet) streetBet += action.GetAmount();
          else if (type != ActionType.Fold && type != ActionType.Check) streetBet = action.GetTotal();
          break;
        case RoundEnd:
          committed += streetBet;
          streetBet = 0m;
          break;
        case Payout payout:
          if (payout.SeatNumber() == heroSeat) paidOut += payout.GetAmount();
          break;
      }
    }
    // Covers a street that had no closing RoundEnd.
    committed += streetBet - paidOut;

    // The hero's last summary wins. Without one, the winnings of the hero's seat are summed instead.
    RoundSummary summary = round.GetEvents().OfType<RoundSummary>().LastOrDefault(s => s.SeatNumber() == heroSeat);
    decimal collected = summary == null
      ? round.Seats.Where(p => p.Seat == heroSeat).Sum(p => p.GetAmount())
      : summary.GetAmount();
    return collected - committed;
  }
}
