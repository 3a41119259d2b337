/*
 * Holds a tracked table's title, display labels, blind amounts and flags; labels start from
 * string-table defaults, and creation time is stamped when the object is built.
 */
using Licensing;
using Localization;

namespace App.Tracking;

/// <summary>
/// Settings and live state of a tracked table.
/// </summary>
public sealed class TableSettings
{
    public required string Title { get; init; }

    public string PrimaryLabel { get; set; } = StringTable.GetString26();

    public string SecondaryLabel { get; set; } = StringTable.GetString23();

    public string TertiaryLabel { get; set; } = StringTable.GetString23();

    public int SmallBlind;

    public int BigBlind;

    public string FooterLabel { get; set; } = StringTable.GetString496();

    public bool Enabled { get; set; }

    /// <summary>
    /// Volatile, like State and Active, so a write from one thread is seen by readers on other
    /// threads.
    /// </summary>
    public volatile bool Running;

    public int SeatIndex { get; set; }

    public volatile SessionState State;

    public volatile bool Active;

    /// <summary>
    /// In UTC, not local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public bool GetEnabled() => Enabled;

    public DateTime GetCreatedAt() => CreatedAt;
}
