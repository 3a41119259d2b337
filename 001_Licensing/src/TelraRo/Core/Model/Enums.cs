namespace TelraRo.Core.Model;

public enum GameType { None, Holdem, Omaha, Omaha4, Omaha5, Omaha6 }

// Streets follow in play order: the processor steps to the next one with ++.
public enum Street { Preflop, Flop, Turn, River }

public enum ActionType { Fold, Check, Call, Bet, Raise }

public enum BlindKind { SmallBlind, BigBlind, Ante, Straddle, Dead }

public enum SeatOutcome
{
    Folded,
    Won,
    Lost,
    WonAtShowdown,
    LostAtShowdown,
    Collected = Won,
    ShowedWon = WonAtShowdown,
    ShowedLost = LostAtShowdown,
}
