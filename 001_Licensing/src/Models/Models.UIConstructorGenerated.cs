namespace Models
{
    /// <summary>
    /// Players is compared by list reference, so two states holding equal players in separate lists
    /// are not equal.
    /// </summary>
    public sealed record TableState(string Id, int Seats, System.Collections.Generic.IReadOnlyList<Licensing.Player> Players) : Licensing.EntityBase(Id);

    public sealed record Bet2(string Id, int Quantity, decimal Amount) : Licensing.EntityBase(Id);

    public sealed record BetSlip(string Id, int Quantity, decimal Amount, int Discount = 0) : Licensing.EntityBase(Id);

    public sealed record GameSession(string Id, string Label, TelraRo.Core.Model.GameType GameType, bool IsLocked = false) : Licensing.EntityBase(Id);

    /// <summary>
    /// Uses the base constructor without an Id, unlike the other records.
    /// </summary>
    public sealed record Score(int Wins, int Losses) : Licensing.EntityBase;

    public sealed record Note(string Id) : Licensing.EntityBase(Id);

    public sealed record HandResult(string Id, decimal Amount, string HandId = null, int Seat = 0) : Licensing.EntityBase(Id);

    /// <summary>
    /// A HandSummary never equals a HandResult with the same values, because record equality also
    /// checks the runtime type.
    /// </summary>
    public sealed record HandSummary(string Id, decimal Amount, string HandId = null, int Seat = 0) : Licensing.EntityBase(Id);
}
