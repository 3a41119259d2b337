using System.Text.Json.Serialization;

namespace TelraRo.Core.Engine;

// Head-up display configuration. An instance is either the shared default or a game's override
// block. A null own value means "no override": the read falls back to Defaults, and without
// Defaults to a fixed value.
public sealed class HudConfig : IScaled {
    /// <summary>
    /// Defaults is not serialized and has to be attached again after loading.
    /// </summary>
    [JsonIgnore]
    public HudConfig Defaults {
        get => defaults;
        set => defaults = value;
    }

    public double Scale { get => scale ?? Defaults?.Scale ?? 1; set => scale = value; }
    public double X { get => x ?? Defaults?.X ?? 0; set => x = value; }
    public double Y { get => y ?? Defaults?.Y ?? 0.86; set => y = value; }
    /// <summary>
    /// On has no fallback. Null stays null.
    /// </summary>
    public bool? On { get => on; set => on = value; }

    private double? scale, x, y;
    private HudConfig defaults;
    private bool? on;

    // Clears all of this instance's own values, On included.
    public void ResetOwn() {
        scale = x = y = null;
        On = null;
    }

    // Drops own values that equal the default's, so they follow the default again.
    public void DropCopiesOfDefaults() {
        HudConfig d = Defaults;
        if (d == null) return;
        // Each own value is compared with the default's resolved value. With no Defaults, nothing
        // is changed.
        if (scale == d.Scale) scale = null;
        if (x == d.X) x = null;
        if (y == d.Y) y = null;
    }
}
