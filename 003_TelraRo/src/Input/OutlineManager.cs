using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using App.Strings;
using TelraRo.Core.Engine;

namespace Input;

/// <summary>
/// Draws the table outline: a click-through frame in the chosen style (glow, two colours or
/// rainbow) around a table window whose HUD is open. Each frame belongs to the watcher that asked
/// for it, follows its table and is rebuilt when the outline settings change.
/// </summary>
internal sealed class OutlineManager : IDisposable
{
    private const int Margin = 6;

    private readonly Settings _settings;
    private readonly Func<List<string>> _openHuds;
    private readonly Dictionary<nint, Frame> _frames = [];

    public OutlineManager(Settings settings, Func<List<string>> openHuds)
    {
        _settings = settings;
        _openHuds = openHuds;
    }

    /// <summary>A "#RRGGBB" or "#AARRGGBB" colour; anything unreadable gives the fallback.</summary>
    public static Color ParseColor(string hex, Color fallback)
    {
        try { return ColorConverter.ConvertFromString(hex) is Color c ? c : fallback; }
        catch (FormatException) { return fallback; }
    }

    /// <summary>Gives <paramref name="border"/> the outline of the current style and colours.</summary>
    public static void BuildOutline(Border border, Settings settings)
    {
        Color first = ParseColor(settings.OutlineColor, Colors.White);
        Color second = ParseColor(settings.OutlineColor2, first);
        border.Effect = null;
        switch (settings.OutlineStyle)
        {
            case OutlineStyle.DualColor:
                border.BorderBrush = Gradient([first, second, first]);
                break;
            case OutlineStyle.Rainbow:
                Color[] fallback = [Colors.Red, Colors.Orange, Colors.Yellow, Colors.Lime, Colors.DeepSkyBlue, Colors.Blue, Colors.Violet];
                string[] hexes =
                [
                    StringTable.StringAt63(), StringTable.StringAt64(), StringTable.StringAt65(), StringTable.StringAt66(),
                    StringTable.StringAt67(), StringTable.StringAt68(), StringTable.StringAt69()
                ];
                border.BorderBrush = Gradient(hexes.Select((hex, i) => ParseColor(hex, fallback[i])).ToArray());
                break;
            default:
                border.BorderBrush = new SolidColorBrush(first);
                border.Effect = new DropShadowEffect { Color = first, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9 };
                break;
        }
    }

    // Evenly spread stops, turning around the centre when animated.
    private static LinearGradientBrush Gradient(Color[] colors)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        for (int i = 0; i < colors.Length; i++)
            brush.GradientStops.Add(new GradientStop(colors[i], colors.Length == 1 ? 0 : (double)i / (colors.Length - 1)));
        brush.RelativeTransform = new RotateTransform(0, 0.5, 0.5);
        return brush;
    }

    /// <summary>Turns a gradient outline's colours round the frame, or stops them; a solid outline stays still.</summary>
    public static void SetGradientAnimating(Border border, bool on)
    {
        if (border.BorderBrush is not GradientBrush { RelativeTransform: RotateTransform turn } || turn.IsFrozen)
            return;
        turn.BeginAnimation(RotateTransform.AngleProperty,
            on ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(4)) { RepeatBehavior = RepeatBehavior.Forever } : null);
    }

    /// <summary>
    /// Opens the outline around <paramref name="table"/> for <paramref name="owner"/> and returns
    /// the frame's window handle; zero when outlines are off or the table's HUD is closed.
    /// </summary>
    public nint Attach(nint table, string label, ForegroundWatcher owner)
    {
        if (!_settings.OutlineEnabled || !_openHuds().Contains(label))
            return IntPtr.Zero;
        var frame = new Frame(this, table, label, owner);
        if (frame.Closed)
            return IntPtr.Zero;
        _frames[frame.Handle] = frame;
        return frame.Handle;
    }

    /// <summary>Closes a frame, but only for the watcher that opened it.</summary>
    public void Detach(nint outline, ForegroundWatcher owner)
    {
        if (_frames.TryGetValue(outline, out Frame? frame) && frame.Owner == owner)
            frame.Close();
    }

    /// <summary>
    /// Applies changed outline settings to the open frames. Frames of tables whose HUD closed, and
    /// all of them when outlines are off, are closed; their watchers ask again when needed.
    /// </summary>
    public void RefreshOverlays()
    {
        List<string> open = _openHuds();
        foreach (Frame frame in _frames.Values.ToList())
        {
            if (!_settings.OutlineEnabled || !open.Contains(frame.Label))
                frame.Close();
            else
                frame.Build();
        }
    }

    public void Dispose()
    {
        foreach (Frame frame in _frames.Values.ToList())
            frame.Close();
    }

    private sealed class Frame
    {
        private readonly OutlineManager _manager;
        private readonly nint _table;
        private readonly Window _window;
        private readonly Border _border;
        private WindowActivator.WindowRect _last;

        public Frame(OutlineManager manager, nint table, string label, ForegroundWatcher owner)
        {
            _manager = manager;
            _table = table;
            Label = label;
            Owner = owner;
            _border = new Border { BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(8), Margin = new Thickness(Margin - 3), IsHitTestVisible = false };
            _window = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false,
                ShowActivated = false, ResizeMode = ResizeMode.NoResize, Content = _border, Left = -32000, Top = -32000, Width = 100, Height = 100,
            };
            Build();
            _window.Show();
            Handle = new WindowInteropHelper(_window).Handle;
            // Click-through, kept off Alt+Tab and never focused.
            WindowActivator.SetWindowLong(Handle, -20, WindowActivator.GetWindowLong(Handle, -20) | 0x00000020 | 0x00000080 | 0x08000000);
            WinEventHooks.Install();
            WinEventHooks.AddChangeHandler(OnMoved);
            WinEventHooks.AddChangeHandler(OnRestacked);
            Place(true);
        }

        public nint Handle { get; }

        public string Label { get; }

        public ForegroundWatcher Owner { get; }

        public bool Closed { get; private set; }

        public void Build()
        {
            BuildOutline(_border, _manager._settings);
            SetGradientAnimating(_border, true);
        }

        private void OnMoved(nint handle)
        {
            if (handle == _table) Place(false);
        }

        private void OnRestacked() => Place(false);

        // Follows the table's frame bounds, grown by the margin, and stays stacked just above it.
        private void Place(bool force)
        {
            if (!WindowActivator.IsWindow(_table) || !WindowActivator.TryGetWindowBounds(_table, out var bounds))
            {
                Close();
                return;
            }
            var rect = new WindowActivator.WindowRect { Left = bounds.Left - Margin, Top = bounds.Top - Margin, Right = bounds.Right + Margin, Bottom = bounds.Bottom + Margin };
            bool changed = force || !rect.Equals(_last);
            _last = rect;
            WindowActivator.PositionOverlay(Handle, rect, _table, changed, 0);
        }

        public void Close()
        {
            if (Closed)
                return;
            Closed = true;
            WinEventHooks.RemoveChangeHandler(OnMoved);
            WinEventHooks.RemoveChangeHandler(OnRestacked);
            _manager._frames.Remove(Handle);
            SetGradientAnimating(_border, false);
            _window.Close();
        }
    }
}
