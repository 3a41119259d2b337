using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Tracking;
using Models;
using App.Strings;
using Input;

namespace TelraRo.App.Overlay;

/// <summary>Pot odds to call, or SPR, local to its window.</summary>
internal sealed class OddsOverlay : OverlayBase
{
    private readonly TelraRo.Core.Engine.Settings settings;
    private readonly ResultKind view;
    private const int nudge = 3;

    private TelraRo.Core.Engine.HudConfig Cfg
    {
        get
        {
            // A view of Success picks the pot odds settings; every other view uses the SPR
            // settings.
            return view == ResultKind.Success
                ? settings.PotOddsFor(Target.Name)
                : settings.SprFor(Target.Name);
        }
    }

    /// <summary>
    /// Holds the last text and scale in percent; -1 means nothing has been laid out yet.
    /// </summary>
    private (string Text, int ScalePercent) buf =
        (StringTable.StringAt1(), -1);

    public OddsOverlay(EngineTable table,
        TelraRo.Core.Engine.Settings settings,
        Func<IEnumerable<EngineTable>> overlaps,
        ResultKind view)
        : base(table, overlaps, StringTable.StringAt505())
    {
        this.settings = settings;
        this.view = view;
    }

    /// <summary>
    /// The overlay does not take input as an interactive overlay does.
    /// </summary>
    protected override bool IsInteractive
    {
        get { return false; }
    }

    protected override double Scale
    {
        get { return Cfg.Scale; }
    }

    protected override double HorizontalPosition
    {
        get { return Cfg.X; }
        // The setter writes straight into the shared settings, which are only saved once a drag
        // completes.
        set { Cfg.X = value; }
    }

    protected override double VerticalPosition
    {
        get { return Cfg.Y; }
        set { Cfg.Y = value; }
    }

    protected override void OnDragCompleted()
    {
        settings.Save();
    }

    /// <summary>
    /// Pot odds: the share of the pot after calling that the call costs, in percent. SPR: the
    /// deepest stack still in play against the hero, over the pot. Blank while there is nothing to
    /// call, or no pot.
    /// </summary>
    internal void Show(HandSnapshot? snapshot)
    {
        string text = StringTable.StringAt1();
        if (snapshot is { Pot: > 0 } s)
        {
            if (view == ResultKind.Success && s.ToCall > 0)
                text = Math.Round(100m * s.ToCall / (s.Pot + s.ToCall)).ToString(CultureInfo.InvariantCulture) + "%";
            else if (view != ResultKind.Success && s.Caps.Count > 0)
            {
                decimal spr = s.Caps.Max() / s.Pot;
                text = spr.ToString(spr >= 10 ? "0" : "0.0", CultureInfo.InvariantCulture);
            }
        }
        Lay(text);
    }

    private double scale = 1;

    protected override void ApplyScale(double scale)
    {
        this.scale = scale;
        Lay(buf.Text);
    }

    // Sized for the text shown, at least two character cells wide like the roller's face; the
    // same text at the same scale keeps the window as it is.
    private void Lay(string text)
    {
        var scalePercent = (int)Math.Round(scale * 100);
        if (buf == (text, scalePercent)) return;
        buf = (text, scalePercent);
        TitleText.Text = text;
        TitleText.FontSize = 20 * scale;
        OverlayWindow.Width = Math.Round((16 + 12 * Math.Max(2, text.Length) + 2 * nudge) * scale);
        OverlayWindow.Height = Math.Round(40 * scale);
    }

    private sealed class AmountFormatter
    {
        internal string Format(decimal amount)
        {
            // Values of 100 or more use a different format string from smaller ones, and the
            // invariant culture keeps the decimal point the same on every locale.
            decimal value = amount / Divisor.ChipsPerUnit;
            return value.ToString(
                value >= 100m ? StringTable.StringAt167() : StringTable.StringAt526(),
                CultureInfo.InvariantCulture);
        }
    }
}
