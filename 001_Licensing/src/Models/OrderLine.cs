namespace Models
{
    /// <summary>
    /// Equality compares all three values; Discount is 0 when omitted.
    /// </summary>
    public sealed record OrderLine(int Quantity, decimal Price, int Discount = 0) : Licensing.RecordBase;
}
