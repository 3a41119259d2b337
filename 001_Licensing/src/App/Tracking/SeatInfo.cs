namespace App.Tracking;

/// <summary>
/// A seat at the table with its stack and player name.
/// </summary>
public sealed class SeatInfo
{
    public required int SeatNumber { get; init; }

    public int Stack { get; set; }

    /// <summary>
    /// No initializer, so this is null until it is set.
    /// </summary>
    public string PlayerName { get; set; }

    public int GetStack() => Stack;

    public string GetPlayerName() => PlayerName;
}
