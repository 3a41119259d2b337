namespace TelraRo.App.Overlay;

/// <summary>
/// One game table the engine follows: its feed key and the title its window and per-table settings
/// go by.
/// </summary>
public sealed class EngineTable
{
    private readonly string key;

    public EngineTable(string key, string name)
    {
        this.key = key;
        Name = name;
    }

    /// <summary>The title as the feed last reported it.</summary>
    public string Name { get; set; }

    public string Game { get; set; } = "";

    public string Stakes { get; set; } = "";

    /// <summary>The feed channel (game client) the table came from.</summary>
    public int Lobby { get; set; }

    public int Hands { get; set; }

    /// <summary>True while the table's window is found.</summary>
    public bool Live { get; set; }

    public string Status { get; set; } = "";

    public int Errors { get; set; }

    /// <summary>The feed's key of the table; stable while the table stays open.</summary>
    public string Key() => key;
}
