using System;
using System.Collections.Generic;
using System.Globalization;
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
                ? settings.PotOddsFor(Target.a())
                : settings.SprFor(Target.a());
        }
    }

    /// <summary>
    /// Holds the last text and left position; -1 means nothing has been laid out yet.
    /// </summary>
    private (string Text, int Left) buf =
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

    private sealed class AmountFormatter
    {
        internal string Format(decimal amount)
        {
            // Values of 100 or more use a different format string from smaller ones, and the
            // invariant culture keeps the decimal point the same on every locale.
            decimal value = amount / Divisor.a();
            return value.ToString(
                value >= 100m ? StringTable.StringAt167() : StringTable.StringAt526(),
                CultureInfo.InvariantCulture);
        }
    }
}
