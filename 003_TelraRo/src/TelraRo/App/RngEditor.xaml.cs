using TelraRo.Core.Engine;

namespace TelraRo.App;

public partial class RngEditor : System.Windows.Controls.UserControl
{
    private RngConfig? _config;

    public RngEditor()
    {
        InitializeComponent();
    }

    /// <summary>Fires after every committed change, with <see cref="Config"/> already updated.</summary>
    public event Action? Committed;

    /// <summary>The config this editor edits.</summary>
    public RngConfig? Config
    {
        get => _config;
        set
        {
            _config = value;
            Size.Config = value;
            Show();
        }
    }

    /// <summary>The default to reset to; when it gives null, a fresh config is used.</summary>
    public Func<RngConfig?>? ResetTo { get; set; }

    public string ResetText { set => ResetButton.Content = value; }

    private void Show()
    {
        // Show does nothing until a config is set, so the boxes keep whatever text they had
        // before.
        var rng = _config; if (rng is null) return;
        MinBox.Text = rng.Min.ToString();
        MaxBox.Text = rng.Max.ToString();
        SecondsBox.Text = rng.Seconds.ToString();
        (rng.RollOn == RngRollOn.Click ? ClickMode : TimerMode).IsChecked = true;
        SecondsPanel.Visibility = rng.RollOn == RngRollOn.Timer
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    // Edits land here, not on change: halfway through a number the two sides may cross.
    private void Box_Commit(object sender, System.Windows.RoutedEventArgs e)
    {
        var rng = _config; if (rng is null) return;
        // Each bound is taken on its own: text that fails to parse or lies outside ±999999 leaves
        // the old value, so the min can end up above the max.
        if (int.TryParse(MinBox.Text.Trim(), out var min) && Math.Abs(min) <= 999999) rng.Min = min;
        if (int.TryParse(MaxBox.Text.Trim(), out var max) && Math.Abs(max) <= 999999) rng.Max = max;
        // Seconds are clamped rather than rejected, so an entry of 0 becomes 1 and 5000 becomes
        // 3600.
        if (int.TryParse(SecondsBox.Text.Trim(), out var seconds)) rng.Seconds = Math.Clamp(seconds, 1, 3600);
        Show(); // The object keeps its own values, so the boxes follow what the rng did with them.
        Committed?.Invoke();
    }

    private void Box_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits without waiting for focus to leave, and Committed fires a second time when
        // focus then moves away.
        if (e.Key == System.Windows.Input.Key.Enter) Box_Commit(sender, e);
    }

    private void Roll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var rng = _config; if (rng is null) return;
        // The radio button's Tag must match a RngRollOn name exactly; any other tag leaves the
        // mode unchanged but still commits.
        if (sender is System.Windows.FrameworkElement { Tag: string mode }
            && Enum.TryParse<RngRollOn>(mode, out var rollOn)) rng.RollOn = rollOn;
        Show();
        Committed?.Invoke();
    }

    private void Size_Committed() => Committed?.Invoke();

    // Back to the default look, written into the config in place.
    private void Reset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var rng = _config; if (rng is null) return;
        // Only the look is copied into the existing object, so anything holding this config sees
        // the reset without rebinding.
        rng.CopyLookFrom(ResetTo?.Invoke() ?? new RngConfig());
        Show();
        // The size editor shares the config but does not refresh itself, so it is redrawn here.
        Size.Show();
        Committed?.Invoke();
    }
}
