namespace Models
{
    /// <summary>
    /// Equality compares all three values; Board is 0 when omitted.
    /// </summary>
    public sealed record WinRecord(int Seat, decimal Amount, int Board = 0) : Licensing.RecordBase;
}
