namespace App.Tracking;

/// <summary>
/// From the table's units to the hand's: seats count from 0 at the table and from 1 in a hand,
/// and chips are cents of money.
/// </summary>
internal static class Units
{
    public static int From(int seat) => seat + 1;

    public static decimal From(long chips) => chips / 100m;
}
