using System;
using System.IO;
using System.Text.Json;
using Localization;

namespace TelraRo.Core.Engine;

/// <summary>
/// User settings. DTO + persistence only, stored as JSON under the roaming application-data folder.
/// </summary>
public sealed class Settings
{
    /// <summary>Output folder; defaults to a folder under My Documents.</summary>
    public string OutputDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                     StringTable.GetString383(), StringTable.GetString660());

    public bool RecordBigOmahaAsPlo4 { get; set; } = true;

    public bool WriteEvCashoutLines { get; set; } = true;

    public bool ShowSessionProfit { get; set; } = true;

    public bool AutoCatch { get; set; } = true;

    public bool AutoUpdate { get; set; } = true;

    public string PythonPath { get; set; }

    public string ClubGgPath { get; set; }

    public bool SetupDone { get; set; }

    /// <summary>Per-account remembered heroes, keyed case-insensitively.</summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public System.Collections.Generic.Dictionary<string, string> AccountHeroes { get; set; }
        = new(System.StringComparer.OrdinalIgnoreCase);

    private string _currencySymbol = StringTable.GetString198();

    /// <summary>
    /// Currency symbol used for displayed values. Must be one of <see cref="CurrencySymbols"/>;
    /// any other value falls back to the first of them.
    /// </summary>
    public string CurrencySymbol
    {
        get => _currencySymbol;
        // JSON deserialisation goes through this setter too, so a stored symbol that is not in the
        // list comes back as the first symbol.
        set => _currencySymbol = System.Array.IndexOf(CurrencySymbols, value) >= 0 ? value : StringTable.GetString198();
    }

    /// <summary>The currency symbols a setting can take.</summary>
    public static readonly string[] CurrencySymbols =
        [StringTable.GetString198(), StringTable.GetString663(), StringTable.GetString664(), StringTable.GetString665(),
         StringTable.GetString666(), StringTable.GetString667(), StringTable.GetString668(), StringTable.GetString669(),
         StringTable.GetString670(), StringTable.GetString671(), StringTable.GetString672(), StringTable.GetString673()];

    public System.Collections.Generic.Dictionary<string, RngConfig> RngTables { get; set; } = new();

    /// <summary>
    /// This table's RNG panel configuration, created on first use. The key is the trimmed,
    /// lower-cased table name.
    /// </summary>
    public RngConfig RngFor(string tableName)
    {
        // Trimmed and lower-cased so that "Table 1" and " table 1 " share one entry.
        var key = tableName.Trim().ToLowerInvariant();
        // Creates and stores the entry on first use, so even a read leaves a table entry behind.
        if (!RngTables.TryGetValue(key, out var config)) RngTables[key] = config = new();
        // Reattached on every call so the entry follows whatever RngDefaults object is current,
        // including one replaced after loading.
        config.Defaults = RngDefaults;
        return config;
    }

    public System.Collections.Generic.Dictionary<string, HudConfig> PotOddsTables { get; set; } = new();
    public System.Collections.Generic.Dictionary<string, HudConfig> SprTables { get; set; } = new();

    /// <summary>This table's Pot Odds panel configuration, created on first use.</summary>
    public HudConfig PotOddsFor(string tableName) =>
        PanelFor(PotOddsTables, tableName, PotOddsDefaults);

    /// <summary>This table's SPR panel configuration, created on first use.</summary>
    public HudConfig SprFor(string tableName) =>
        PanelFor(SprTables, tableName, SprDefaults);

    public RngConfig RngDefaults { get; set; } = new();

    /// <summary>
    /// The defaults a table's Pot Odds panel falls back to.
    /// </summary>
    public HudConfig PotOddsDefaults { get; set; } = new() { Y = 0.86 };

    /// <summary>
    /// The defaults a table's SPR panel falls back to.
    /// </summary>
    public HudConfig SprDefaults { get; set; } = new() { Y = 0.72 };

    /// <summary>
    /// This table's entry in a panel map, created on first use and given the supplied defaults.
    /// The key is lower-cased, like the other builders.
    /// </summary>
    private static HudConfig PanelFor(System.Collections.Generic.Dictionary<string, HudConfig> map,
                                      string tableName, HudConfig defaults)
    {
        // Same key rule as RngFor and SavedOn; a different rule here would split one table across
        // two entries.
        var key = tableName.Trim().ToLowerInvariant();
        if (!map.TryGetValue(key, out var config)) map[key] = config = new();
        config.Defaults = defaults;
        return config;
    }

    /// <summary>
    /// A table's own switch for a HUD: true/false is its explicit choice, null means none has been made.
    /// </summary>
    public bool? SavedOn(string kind, string tableName)
    {
        var key = tableName.Trim().ToLowerInvariant();
        // Kinds are matched exactly. An unknown kind gives null, so EffectiveOn falls through to
        // DefaultOn, which gives false.
        if (kind == StringTable.GetString655())
            return RngTables.TryGetValue(key, out var rng) ? rng.On : null;
        if (kind == StringTable.GetString656())
            return PotOddsTables.TryGetValue(key, out var potOdds) ? potOdds.On : null;
        if (kind == StringTable.GetString657())
            return SprTables.TryGetValue(key, out var spr) ? spr.On : null;
        return null;
    }

    /// <summary>Sets a table's switch, creating its panel variant if the table has none yet.</summary>
    public void SaveOn(string kind, string tableName, bool on)
    {
        // An unknown kind is ignored, and no entry is created for it.
        if (kind == StringTable.GetString655()) RngFor(tableName).On = on;
        else if (kind == StringTable.GetString656()) PotOddsFor(tableName).On = on;
        else if (kind == StringTable.GetString657()) SprFor(tableName).On = on;
    }

    /// <summary>Whether a HUD is on by default: the switch for a table that has not set its own.</summary>

    public bool RngDefaultOn { get; set; }
    public bool PotOddsDefaultOn { get; set; }
    public bool SprDefaultOn { get; set; }

    /// <summary>
    /// Uses the same kind strings as SavedOn. A kind missing here reads as off.
    /// </summary>
    public bool DefaultOn(string kind)
    {
        if (kind == StringTable.GetString655()) return RngDefaultOn;
        if (kind == StringTable.GetString656()) return PotOddsDefaultOn;
        if (kind == StringTable.GetString657()) return SprDefaultOn;
        return false;
    }

    /// <summary>
    /// Whether this HUD is actually showing for a table: the table's own switch unless it has none,
    /// in which case the on-by-default applies.
    /// </summary>
    public bool EffectiveOn(string kind, string tableName) =>
        SavedOn(kind, tableName) ?? DefaultOn(kind);

    /// <summary>
    /// Resets the table's RNG, Pot Odds and SPR panels to their defaults.
    /// </summary>
    public void ResetTable(string tableName)
    {
        // Creates any missing entries before resetting, so after this call all three panels exist
        // for the table.
        RngFor(tableName).ResetOwn();
        PotOddsFor(tableName).ResetOwn();
        SprFor(tableName).ResetOwn();
    }

    /// <summary>
    /// Reattaches every per-table panel to its defaults and drops values that merely copy them.
    /// An on/off choice that equals the current default is dropped too, so the table follows
    /// the default again.
    /// </summary>
    public void ClearCopiedDefaults()
    {
        foreach (var config in RngTables.Values)
        {
            config.Defaults = RngDefaults;
            config.DropCopiesOfDefaults();
            // A lifted comparison, so null never equals the default and a table with no choice
            // keeps none.
            if (config.On == RngDefaultOn) config.On = null;
        }
        foreach (var config in PotOddsTables.Values)
        {
            config.Defaults = PotOddsDefaults;
            config.DropCopiesOfDefaults();
            if (config.On == PotOddsDefaultOn) config.On = null;
        }
        foreach (var config in SprTables.Values)
        {
            config.Defaults = SprDefaults;
            config.DropCopiesOfDefaults();
            if (config.On == SprDefaultOn) config.On = null;
        }
    }

    public bool OutlineEnabled { get; set; }
    public OutlineStyle OutlineStyle { get; set; } = OutlineStyle.Glow;
    public string OutlineColor { get; set; } = StringTable.GetString661();
    public string OutlineColor2 { get; set; } = StringTable.GetString662();

    public bool TurnAlertEnabled { get; set; } = true;

    public bool TurnAlertToFront { get; set; } = true;

    public bool TurnAlertCollapsed { get; set; }

    public bool KeybindsEnabled { get; set; } = true;
    public System.Collections.Generic.List<Keybind> Keybinds { get; set; } = Keybind.Defaults();

    public bool KeybindsPaused { get; set; }

    /// <summary>
    /// Not covered by ClearCopiedDefaults, so these entries keep every stored value as it is.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, HudConfig> KeybindButtonTables { get; set; } = new();

    /// <summary>
    /// This table's keybind button panel configuration, created on first use.
    /// </summary>
    public HudConfig KeybindButtonFor(string tableName) =>
        PanelFor(KeybindButtonTables, tableName, new HudConfig() { X = 0, Y = 0.5 });

    public static string FilePath =>
        System.IO.Path.Combine(System.Environment.GetFolderPath(
                                   System.Environment.SpecialFolder.ApplicationData),
                               StringTable.GetString383(), StringTable.GetString658());

    /// <summary>Loads settings from disk; defaults when missing or unreadable.</summary>
    public static Settings Load() => LoadFrom(FilePath);

    public static Settings LoadFrom(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                try
                {
                    // A file that holds the JSON literal null deserialises to null and falls back
                    // to defaults.
                    var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path))
                                   ?? new Settings();
                    // Loaded entries get their defaults reattached here, before any caller sees
                    // them.
                    settings.ClearCopiedDefaults();
                    return settings;
                }
                catch (System.Text.Json.JsonException)
                {
                    // Keep a copy of the unreadable file before falling back to defaults.
                    File.Copy(path, path + StringTable.GetString659(), overwrite: true);
                }
            }
        }
        catch { }
        // Also reached when the file is missing or cannot be read, so Load never throws for those
        // cases.
        return new Settings();
    }

    /// <summary>Writes settings to disk. Atomic (temp + move) and serialised, so two
    /// saves can never write the same temp file at once. Errors are ignored.</summary>
    public void Save() => SaveTo(FilePath);

    public void SaveTo(string path)
    {
        try
        {
            // The lock is static, so saves from every Settings instance in this process run one at
            // a time on the single temp path.
            lock (SaveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The temp file sits next to the target, so the move is a rename in the same
                // folder. A reader sees either the old file or the new one, never a partial write.
                var tmp = path + StringTable.GetString87();
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, s_writeOptions));
                File.Move(tmp, path, overwrite: true);
            }
        }
        catch { }
    }

    private static readonly object SaveLock = new();
    /// <summary>
    /// Cached and reused, since building serializer options on every save is costly.
    /// </summary>
    private static readonly JsonSerializerOptions s_writeOptions = new() { WriteIndented = true };
}
