using Licensing;
using Models;
using TelraRo.Core.Model;
using BlindPost = Models.BlindRecord;
using Payout = Models.CountAmountRecord;
using PlayerAction = Models.ActionRecord;
using RoundEnd = Models.StreetRecord;
using RoundSummary = Models.AmountRecord;

namespace App.Tracking;

// Net result of one round; null when the round has no number.
public static class RoundNetCalculator {
  /// <summary>
  /// Events from other rounds are skipped. streetBet is the running amount on the current street
  /// and is folded into committed at each RoundEnd.
  /// </summary>
  public static decimal? ComputeNet(GameRound round) {
    int? number = round.GetRoundNumber();
    if (!number.HasValue) return null;
    int roundNumber = number.Value;

    decimal committed = 0m, streetBet = 0m, paidOut = 0m;
    foreach (RecordBase item in round.GetEvents()) {
      switch (item) {
        case BlindPost blind:
          if (blind.GetRoundNumber() != roundNumber) break;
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
          if (action.GetRoundNumber() != roundNumber) break;
          ActionType type = action.GetActionType();
          if (type is ActionType.Call or ActionType.Bet) streetBet += action.GetAmount();
          else if (type != ActionType.Fold && type != ActionType.Check) streetBet = action.GetTotal();
          break;
        case RoundEnd:
          committed += streetBet;
          streetBet = 0m;
          break;
        case Payout payout:
          if (payout.GetRoundNumber() == roundNumber) paidOut += payout.GetAmount();
          break;
      }
    }
    // Covers a street that had no closing RoundEnd.
    committed += streetBet - paidOut;

    // The last summary for the round wins. Without one, the matching Payments are summed instead.
    RoundSummary summary = round.GetEvents().OfType<RoundSummary>().LastOrDefault(s => s.GetRoundNumber() == roundNumber);
    decimal collected = summary == null
      ? round.Payments.Where(p => p.RoundNumber == roundNumber).Sum(p => p.GetAmount())
      : summary.GetAmount();
    return collected - committed;
  }
}
