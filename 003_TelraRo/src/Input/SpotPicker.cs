/*
 * Lets the user place a marker on another window by dragging a small crosshair window over it.
 * Show reads the target's screen bounds and builds two borderless topmost windows: the draggable
 * "ghost" and a "card" with a prompt, Mark and Cancel. A 40 ms timer then follows the target,
 * shifting both windows when it moves and keeping the ghost at the same relative spot when it
 * resizes. The result goes to the done callback once, as the ghost centre in fractions of the
 * target's width and height, or null on cancel, timeout, or when the target is gone or minimised.
 * The stopwatch is restarted on every interaction, so the 15-second timeout counts idle time only.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Strings;

namespace Input;

internal sealed class SpotPicker
{
    public static void Show(nint window,
        string name, (double X, double Y)? current,
        Action<(double X, double Y)?> done)
    {
        // If the target's bounds can't be read, the callback gets null at once and no windows are
        // created.
        if (!WindowActivator.TryGetWindowBounds(window, out WindowActivator.WindowRect b))
        {
            done(null);
            return;
        }
        // The new instance is not stored; the handlers hooked to its windows and timer keep it
        // reachable.
        new SpotPicker(window, name, current, done,
            b.Left, b.Top, b.Right - b.Left, b.Bottom - b.Top);
    }

    /// <summary>
    /// Idle clock compared with overall; it is restarted by key presses, Mark clicks, drags, and on
    /// every tick while a drag is under way.
    /// </summary>
    private readonly Stopwatch start;
    /// <summary>
    /// Side of the square ghost window in device-independent units; both crosshair lines span it
    /// and cross at 22, its middle.
    /// </summary>
    private const int ghostW = 44;
    private static readonly TimeSpan overall =
        TimeSpan.FromSeconds(15);
    private readonly nint tgt;
    private readonly Action<(double X, double Y)?> done;
    private readonly Window ghost;
    private readonly Window card;
    private readonly TextBlock label;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Set by the first Close, so later Close and Track calls do nothing and done fires just once.
    /// </summary>
    private bool closed;
    /// <summary>
    /// True only while DragMove blocks inside MakeDrag.
    /// </summary>
    private bool dragging;
    /// <summary>
    /// Last seen target bounds in screen pixels; Track compares fresh bounds with these to find a
    /// move delta or a resize.
    /// </summary>
    private int left;
    private int top;
    private int width;
    private int height;

    /// <summary>
    /// Put down a red spot on the selected table.
    /// A ghost crosshair is dragged into place,
    /// click Mark to drop it, Esc or Cancel backs out.
    ///</summary>
    private SpotPicker(nint window, string name,
        (double X, double Y)? current,
        Action<(double X, double Y)?> done,
        int l, int t, int w, int h)
    {
        start = Stopwatch.StartNew();
        tgt = window;
        this.done = done;
        left = l;
        this.top = t;
        this.width = w;
        this.height = h;

        Ellipse ring = new()
        {
            Width = 38,
            Height = 38,
            Stroke = new SolidColorBrush(
                Color.FromRgb(0xFF, 0x4D, 0x4D)),
            StrokeThickness = 3,
            Fill = new SolidColorBrush(
                Color.FromArgb(0x40, 0xFF, 0x4D, 0x4D))
        };
        SolidColorBrush line = new(Colors.White);
        // The crosshair takes no hits, so a press on it reaches the grip, whose transparent
        // background makes the whole square start a drag.
        Grid dot = new() { IsHitTestVisible = false };
        dot.Children.Add(new Line {
            X1 = 0, X2 = ghostW, Y1 = 22, Y2 = 22,
            Stroke = line, StrokeThickness = 1.5, Opacity = .9 });
        dot.Children.Add(new Line {
            X1 = 22, X2 = 22, Y1 = 0, Y2 = ghostW,
            Stroke = line, StrokeThickness = 1.5, Opacity = .9 });
        Grid grip = new()
        {
            Width = ghostW,
            Height = ghostW,
            Cursor = System.Windows.Input.Cursors.SizeAll,
            Background = Brushes.Transparent
        };
        grip.Children.Add(ring);
        grip.Children.Add(dot);
        ghost = Make(ghostW, ghostW, grip);
        grip.MouseLeftButtonDown += MakeDrag;

        label = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Text = StringTable.StringAt328()
                + (name.Length > 0 ? name : StringTable.StringAt329())
                + StringTable.StringAt330()
        };
        Button mark = MakeButton(StringTable.StringAt260(),
            Color.FromRgb(0x4A, 0xDE, 0x80), Colors.Black);
        Button cancel = MakeButton(StringTable.StringAt331(),
            Color.FromRgb(0x44, 0x44, 0x44), Colors.White);
        // The clock is restarted before Mark so that a refused mark, which leaves the picker open,
        // gets a full timeout again.
        mark.Click += (_, _) => { start.Restart(); Mark(); };
        cancel.Click += (_, _) => Close(null);
        StackPanel bar = new()
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(14, 8, 10, 8)
        };
        bar.Children.Add(label);
        bar.Children.Add(mark);
        bar.Children.Add(cancel);
        Border barBox = new()
        {
            Background = new SolidColorBrush(
                Color.FromRgb(0x1C, 0x1C, 0x1C)),
            BorderBrush = new SolidColorBrush(
                Color.FromRgb(0x4A, 0xDE, 0x80)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10),
            Child = bar
        };
        // NaN makes Make skip the fixed size, so SizeToContent can size the card to its bar.
        card = Make(double.NaN, double.NaN, barBox);
        card.SizeToContent = SizeToContent.WidthAndHeight;
        // Both windows take the keys, so Esc and Enter work whichever one has focus.
        foreach (Window win in new[] { ghost, card })
            win.PreviewKeyDown += PreviewKey;
        ghost.Show();
        card.Show();

        // Place sets physical pixels through SetWindowPos while WPF sizes are in DIPs, so sizes
        // are scaled by the DPI; at 150% the 44-unit ghost is 66 pixels wide and d is 66.
        double dpi = VisualTreeHelper.GetDpi(ghost).DpiScaleX;
        int d = (int)Math.Round(ghostW * dpi);
        // Without a current spot the ghost starts at the table's centre: with l = 100, w = 800 and
        // d = 66, x becomes 100 + 400 - 33 = 467.
        double x = current?.X ?? .5;
        double y = current?.Y ?? .5;
        Place(ghost, l + (int)(x * w) - d / 2,
            t + (int)(y * h) - d / 2);
        // Layout is forced first so ActualWidth holds the card's real width; the card is then
        // centred over the table, pinned to its left edge when wider, and 50 scaled units below
        // its top.
        card.UpdateLayout();
        int barW = (int)Math.Round(card.ActualWidth * dpi);
        Place(card, l + Math.Max(0, (w - barW) / 2),
            t + (int)(50 * dpi));
        ghost.Activate();
        // Restarted after setup so the timeout counts from when the picker appears.
        start.Restart();
        timer = new DispatcherTimer(
            DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        timer.Tick += (_, _) => Track();
        timer.Start();
    }

    /// <summary>Keep the ghost's gap and position locked to the table,
    /// through moves and resizes, until the timeout.</summary>
    private void Track()
    {
        if (closed) return;
        // A closed or minimised target cancels at once; the timeout cancels only when no drag is
        // under way.
        if (!WindowActivator.IsWindow(tgt) || WindowActivator.IsIconic(tgt)
            || (!dragging
                && start.Elapsed >= overall))
        { Close(null); return; }
        if (dragging) start.Restart();
        // Unreadable bounds just skip this tick and are tried again on the next.
        if (!WindowActivator.TryGetWindowBounds(tgt,
            out WindowActivator.WindowRect b))
            return;
        int w = b.Right - b.Left, h = b.Bottom - b.Top;
        if (b.Left == left && b.Top == top
            && w == width && h == height) return;
        int ml = b.Left - left;
        int mt = b.Top - top;
        nint gh = new System.Windows.Interop.WindowInteropHelper(ghost).Handle;
        nint cr = new System.Windows.Interop.WindowInteropHelper(card).Handle;
        if (NativeMethods.GetWindowRect(gh, out WindowActivator.WindowRect p))
        {
            // Same size means a pure move, so the ghost shifts by the table's delta.
            if (w == width && h == height)
            {
                Place(gh, p.Left + ml, p.Top + mt);
            }else if (width >0 && height >0)
            {
                // On a resize the ghost centre keeps its fraction: a centre at 500 on a table at
                // left 100 and width 800 gives nx = 0.5, and a new width of 1000 puts a 66-pixel
                // ghost at 100 + 500 - 33 = 567. The width and height check keeps the division off
                // zero.
                double nx = ((p.Left + p.Right)/2d- left)/ width;
                double ny = ((p.Top + p.Bottom) / 2d - top)/ height;
                Place(gh, b.Left + (int)Math.Round(nx * w)- (p.Right - p.Left)/ 2,
                    b.Top + (int)Math.Round(ny * h)- (p.Bottom - p.Top)/ 2);
            }
        }

        // The card only shifts by the top-left delta, even on a resize.
        if (NativeMethods.GetWindowRect(cr, out WindowActivator.WindowRect cp))
            Place(cr, cp.Left + ml, cp.Top + mt);
        // Stored after the windows move, so the next tick measures from these bounds.
        left = b.Left;
        this.top = b.Top;
        width = w;
        height = h;
    }

    /// <summary>Move a window to (x, y) as topmost, keeping its size
    /// and without activating it.</summary>
    private static void Place(nint window, int x, int y)
    {
        // The -1 handle puts the window in the topmost band; the flags keep its size and leave
        // activation alone.
        NativeMethods.SetWindowPos(window, new IntPtr(-1),
            x, y, 0, 0, 0x0010 | 0x0001);
    }

    /// <summary>Click Mark: hand the ghost's position relative to the
    /// table to the callback and close.</summary>
    private void Mark()
    {
        // If either rectangle can't be read, the picker cancels instead of returning a guess.
        if (!WindowActivator.TryGetWindowBounds(tgt,
            out WindowActivator.WindowRect b))
        { Close(null); return; }
        if (!NativeMethods.GetWindowRect(
            new System.Windows.Interop.WindowInteropHelper(ghost).Handle,
            out WindowActivator.WindowRect s))
        { Close(null); return; }
        int w = b.Right - b.Left, h = b.Bottom - b.Top;
        // The ghost centre in screen pixels is turned into fractions of the table: a centre x of
        // 500 on a table at left 100 and width 800 gives nx = 0.5.
        double cx = (s.Left + s.Right) / 2d, cy = (s.Top + s.Bottom) / 2d;
        double nx = (cx - b.Left) / w;
        double ny = (cy - b.Top) / h;
        // Tables under 100 pixels in either direction are refused as well, with the same message,
        // and the picker stays open.
        bool far = w < 100 || h < 100 || nx < 0 || nx > 1
            || ny < 0 || ny > 1;
        // The ghost centre is off the table.
        if (far) { label.Text = StringTable.StringAt332(); return; }
        Close(( X: nx, Y: ny ));
    }

    private void Close((double X, double Y)? spot)
    {
        if (closed) return;
        closed = true;
        // The timer is stopped first so no Track tick runs after closing, and failed window closes
        // are swallowed so done is still called.
        timer.Stop();
        try { ghost.Close(); } catch { }
        try { card.Close(); } catch { }
        done(spot);
    }

    private static Window Make(double w, double h, UIElement c)
    {
        // Borderless, transparent, topmost and kept out of the taskbar; a NaN width leaves sizing
        // to the caller.
        Window win = new()
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Content = c
        };
        if (!double.IsNaN(w))
        {
            win.Width = w;
            win.Height = h;
        }
        return win;
    }

    private static Button MakeButton(string text,
        Color bg, Color fg)
    {
        return new Button
        {
            Content = text,
            Padding = new Thickness(14, 4, 14, 4),
            Margin = new Thickness(0, 0, 6, 0),
            FontSize = 13,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = new SolidColorBrush(bg),
            Foreground = new SolidColorBrush(fg),
            BorderThickness = new Thickness(0)
        };
    }

    private static void Place(Window win, int x, int y)
    {
        NativeMethods.SetWindowPos(
            new System.Windows.Interop.WindowInteropHelper(
                    win).Handle, new IntPtr(-1), x, y, 0, 0,
            0x0010 | 0x0001);
    }

    private void MakeDrag(object _,
        System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove blocks until the button is released, so dragging stays true for the whole drag
        // and Track keeps the clock fresh meanwhile.
        dragging = true;
        try { ghost.DragMove(); } catch { }
        dragging = false;
        start.Restart();
        e.Handled = true;
    }

    private void PreviewKey(object _,
        System.Windows.Input.KeyEventArgs e)
    {
        // Any key counts as activity; Enter runs the same check as the Mark button.
        start.Restart();
        if (e.Key == System.Windows.Input.Key.Escape)
            Close(null);
        else if (e.Key == System.Windows.Input.Key.Enter)
            Mark();
    }
}
