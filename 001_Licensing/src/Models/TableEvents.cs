namespace Models
{
    /// <summary>
    /// Cards is compared by list reference, so two events holding equal cards in separate lists
    /// are not equal.
    /// </summary>
    public sealed record CardsShownEvent(string Id, int Seat, System.Collections.Generic.IReadOnlyList<Licensing.Card> Cards) : Licensing.EntityBase(Id);

    public sealed record CollectedEvent(string Id, int Seat, decimal Amount) : Licensing.EntityBase(Id);

    public sealed record WinEvent(string Id, int Seat, decimal Amount, int Board = 0) : Licensing.EntityBase(Id);

    public sealed record GameSession(string Id, string Label, TelraRo.Core.Model.GameType GameType, bool IsVariant = false) : Licensing.EntityBase(Id);

    /// <summary>
    /// The feed attached a tracker: its ordinal and its poker client's process id. Uses the base
    /// constructor without an Id, unlike the other records.
    /// </summary>
    public sealed record TrackerAttached(int Ordinal, int ProcessId) : Licensing.EntityBase;

    public sealed record Note(string Id) : Licensing.EntityBase(Id);

    public sealed record HandResult(string Id, decimal Amount, string HandId = null, int Seat = 0) : Licensing.EntityBase(Id);

    /// <summary>
    /// A HandSummary never equals a HandResult with the same values, because record equality also
    /// checks the runtime type.
    /// </summary>
    public sealed record HandSummary(string Id, decimal Amount, string HandId = null, int Seat = 0) : Licensing.EntityBase(Id);
}
