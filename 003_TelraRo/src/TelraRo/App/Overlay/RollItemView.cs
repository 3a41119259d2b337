/*
 * Overlay that shows a random number drawn from the per-target RngConfig in Settings. Its position
 * and scale read and write through that config, and ending a drag saves the settings. Activation
 * rolls a new number, and ApplyScale rolls again when the text is empty, the number lies outside
 * the current range, or, in timer mode, the next-roll time has passed. ApplyScale then resizes the
 * window only when the rounded scale or the digit width has changed.
 */
using System.Windows;
using System.Windows.Threading;
using App.Strings;
using App.Tracking;
using TelraRo.Core.Engine;

namespace TelraRo.App.Overlay;

internal sealed class RollItemView : global::Input.OverlayBase
{
    private readonly Settings _settings;

    public RollItemView(EngineTable table, Settings settings, Func<IEnumerable<EngineTable>> all) : base(table, all, StringTable.StringAt471())
    {
        _settings = settings;
    }

    /// <summary>
    /// Looked up on every access, so edits made elsewhere to the config take effect on the next
    /// use.
    /// </summary>
    private RngConfig Rng => _settings.RngFor(Target.Name);

    protected override double Scale => this.Rng.Scale;

    protected override double HorizontalPosition { get => this.Rng.X; set => this.Rng.X = value; }

    protected override double VerticalPosition { get => this.Rng.Y; set => this.Rng.Y = value; }

    protected override void OnDragCompleted() => _settings.Save();

    protected override void OnActivated() => this.Roll();

    // The number shown and when the timer may roll it next.
    private int _number;
    private DateTime _nextRoll;

    private void Roll()
    {
        var rng = this.Rng;
        _number  = RandomRange.NextInRange(rng.Min, rng.Max, null);
        TitleText.Text = _number.ToString();
        TitleText.BeginAnimation(UIElement.OpacityProperty, FadeIn);
        // Seconds below 1 count as 1; the timer roll itself only happens when ApplyScale next runs
        // and sees this time has passed.
        _nextRoll = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Max(1, rng.Seconds));
    }

    private static int DigitCount(int value)
    {
        var remaining = Math.Abs((long)value);
        // A minus sign counts as one more character: -250 gives remaining 250 and a start of 2,
        // then two divisions bring it to 4.
        var result = value < 0 ? 2 : 1; while (remaining >= 10) { remaining /= 10; result++; } return result;
    }

    private static readonly System.Windows.Media.Animation.DoubleAnimation FadeIn = CreateFadeIn();

    private static System.Windows.Media.Animation.DoubleAnimation CreateFadeIn()
    {
        var result = new System.Windows.Media.Animation.DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        // Frozen so the single static animation can be shared by every instance.
        result.Freeze(); return result;
    }

    private (int, int) _lastSize = (-1, -1);

    protected override void ApplyScale(double scale)
    {
        var rng = this.Rng;
        // Ordering the bounds lets the range check work even when Min is set above Max.
        var lo = Math.Min(rng.Min, rng.Max);
        var hi = Math.Max(rng.Min, rng.Max);
        var elapsed = rng.RollOn == RngRollOn.Timer && DateTime.UtcNow >= _nextRoll;
        if (TitleText.Text.Length == 0 || _number < lo || _number > hi || elapsed) this.Roll();

        // Sized for the widest face the rng can show.
        var widest = Math.Max(DigitCount(rng.Min), DigitCount(rng.Max));
        // Key of rounded percent scale and digit count: scale 1.25 with 3 digits gives (125, 3),
        // and an equal key skips the layout below.
        var size = ((int)Math.Round(scale * 100), widest);
        if (_lastSize == size) return; _lastSize = size;

        TitleText.FontSize = 24 * scale;
        // Room for at least two digits: 3 digits at scale 1 gives 24 + 16 × 3 = 72.
        OverlayWindow.Width  = Math.Round((24 + 16 * Math.Max(2, widest)) * scale);
        OverlayWindow.Height = Math.Round(46 * scale);
    }
}
