using System.Text.Json.Serialization;
using TelraRo.Core.Model;

namespace TelraRo.Core.Engine;

// Random-number display configuration. An instance is either the shared default or a game's
// override block. A null own value means "no override": the read falls back to Defaults, and
// without Defaults to a fixed value.
public sealed class RngConfig : IScaled {
    /// <summary>
    /// Defaults is not serialized and has to be attached again after loading.
    /// </summary>
    [JsonIgnore]
    public RngConfig Defaults {
        get => defaults;
        set => defaults = value;
    }

    public int Min {
        get => min ?? Defaults?.Min ?? 1;
        set => min = value;
    }
    public int Max {
        get => max ?? Defaults?.Max ?? 100;
        set => max = value;
    }
    public RngRollOn RollOn {
        get => rollOn ?? Defaults?.RollOn ?? RngRollOn.Timer;
        set => rollOn = value;
    }
    public int Seconds {
        get => seconds ?? Defaults?.Seconds ?? 5;
        set => seconds = value;
    }
    public double Scale {
        get => scale ?? Defaults?.Scale ?? 1;
        set => scale = value;
    }
    public double X {
        get => x ?? Defaults?.X ?? 0;
        set => x = value;
    }
    public double Y {
        get => y ?? Defaults?.Y ?? 1;
        set => y = value;
    }
    /// <summary>
    /// On has no fallback. Null stays null.
    /// </summary>
    public bool? On { get => on; set => on = value; }

    private int? min, max, seconds;
    private RngRollOn? rollOn;
    private double? scale, x, y;
    private RngConfig defaults;
    private bool? on;

    // Copies Min, Max, RollOn, Seconds and Scale from source. When source is this instance's Defaults, those
    // own values are cleared instead, so they fall back to the default again.
    public void CopyLookFrom(RngConfig source) {
        // This is a reference comparison. An equal but separate instance takes the copy branch.
        if (source == Defaults) {
            min = max = seconds = null;
            rollOn = null;
            scale = null;
        } else {
            // The getters on source resolve its own fallbacks, so values source only inherits become this
            // instance's own values.
            Min = source.Min;
            Max = source.Max;
            RollOn = source.RollOn;
            Seconds = source.Seconds;
            Scale = source.Scale;
        }
    }

    // Clears all of this instance's own values, On included.
    public void ResetOwn() {
        min = max = seconds = null;
        rollOn = null;
        scale = x = y = null;
        // Clearing x and y as well separates this from CopyLookFrom, which leaves position
        // untouched.
        On = null;
    }

    // Drops own values that equal the default's, so they follow the default again.
    public void DropCopiesOfDefaults() {
        RngConfig d = Defaults;
        if (d == null) return;
        // Each own value is compared with the default's resolved value. An own value that is
        // already null stays null.
        if (min == d.Min) min = null;
        if (max == d.Max) max = null;
        if (seconds == d.Seconds) seconds = null;
        if (rollOn == d.RollOn) rollOn = null;
        if (scale == d.Scale) scale = null;
        if (x == d.X) x = null;
        if (y == d.Y) y = null;
    }
}
