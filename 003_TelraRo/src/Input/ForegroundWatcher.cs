using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using TelraRo.App.Overlay;

namespace Input;

/// <summary>
/// Follows one table window on a shared 50 ms scheduler: checks whether the cursor is over the table (or over one
/// of this process's own windows) and detaches the table's outline when disposed.
/// </summary>
internal sealed partial class ForegroundWatcher : IDisposable
{
    // GetAncestor flag for the root window.
    private const uint GaRoot = 2;

    private readonly EngineTable _table;
    private readonly Func<IEnumerable<EngineTable>> _tables;
    private readonly Func<bool> _isEnabled;
    private readonly OutlineManager _outlines;
    private readonly Action _tick;
    private nint _tableHandle;
    private nint _outlineHandle;
    private int _tickCount;
    private bool _wasForeground;
    private bool _wasHovered;
    private bool _disposed;
    private bool _outlineShown;

    public ForegroundWatcher(EngineTable table, Func<IEnumerable<EngineTable>> tables, Func<bool> isEnabled, OutlineManager outlines)
    {
        _table = table;
        _tables = tables;
        _isEnabled = isEnabled;
        _outlines = outlines;
        _tick = Tick;
        // The shared scheduler keeps this exact delegate so Dispose can cancel the same instance.
        Scheduler.Enqueue(_tick);
    }

    /// <summary>
    /// Shows the table's outline while the table is the foreground window or under the cursor. Hover
    /// starts over the table itself and then also holds over the table's own HUD windows, so moving
    /// onto a badge keeps the outline. The window is looked up again when lost and once a second.
    /// </summary>
    private void Tick()
    {
        if (_disposed)
            return;
        if (!_isEnabled())
        {
            DetachOutline();
            _outlineShown = _wasForeground = _wasHovered = false;
            return;
        }

        if (!WindowActivator.IsWindow(_tableHandle) || ++_tickCount % 20 == 0)
        {
            nint found = HandleRegistry.FindTableWindow(_table, _tables()).Handle;
            // Another window now carries the table: the old outline belongs to the old window.
            if (found != _tableHandle)
                DetachOutline();
            _tableHandle = found;
        }

        if (_tableHandle == IntPtr.Zero || WindowActivator.IsIconic(_tableHandle) || !WindowActivator.TryGetWindowBounds(_tableHandle, out var bounds))
        {
            DetachOutline();
            _outlineShown = _wasForeground = _wasHovered = false;
            return;
        }

        bool foreground = WindowActivator.GetForegroundWindowHandle() == _tableHandle;
        bool hovered = _wasHovered ? IsCursorOverTableOrHud(bounds) : IsCursorOverTable(bounds);
        bool show = foreground || hovered;
        // An outline the manager dropped (style change, HUD closed) is asked for again.
        if (show && (!_outlineShown || !WindowActivator.IsWindow(_outlineHandle)))
            _outlineHandle = _outlines.Attach(_tableHandle, _table.Name, this);
        else if (!show && _outlineShown)
            DetachOutline();
        _outlineShown = show && _outlineHandle != IntPtr.Zero;
        _wasForeground = foreground;
        _wasHovered = hovered;
    }

    private bool IsCursorOverTable(WindowActivator.WindowRect bounds)
    {
        // A cheap bounds test runs before the hit test; a failed cursor read counts as not over
        // the table.
        if (!NativeMethods.GetCursorPos(out var cursor) || cursor.X < bounds.Left || cursor.X >= bounds.Right || cursor.Y < bounds.Top || cursor.Y >= bounds.Bottom)
            return false;

        nint hit = NativeMethods.WindowFromPoint(cursor);
        // Child windows are mapped to their root, so hovering any control inside the table still
        // counts.
        return hit != IntPtr.Zero && NativeMethods.GetAncestor(hit, GaRoot) == _tableHandle;
    }

    // True over the table itself or over another top-level window of this process other than the main window.
    private bool IsCursorOverTableOrHud(WindowActivator.WindowRect bounds)
    {
        if (!NativeMethods.GetCursorPos(out var cursor) || cursor.X < bounds.Left || cursor.X >= bounds.Right || cursor.Y < bounds.Top || cursor.Y >= bounds.Bottom)
            return false;

        nint hit = NativeMethods.WindowFromPoint(cursor);
        if (hit == IntPtr.Zero)
            return false;

        nint root = NativeMethods.GetAncestor(hit, GaRoot);
        if (root == _tableHandle)
            return true;
        // A hit with no root window cannot belong to this process, so it is rejected before the
        // process lookup.
        if (root == IntPtr.Zero)
            return false;

        NativeMethods.GetWindowThreadProcessId(root, out uint processId);
        var mainWindow = Application.Current?.MainWindow;
        nint mainHandle = mainWindow != null ? new WindowInteropHelper(mainWindow).Handle : IntPtr.Zero;
        // The main window is excluded so only overlay windows of this process count as part of the
        // table.
        return (int)processId == Environment.ProcessId && root != mainHandle;
    }

    private void DetachOutline()
    {
        // Safe to call repeatedly: a zero handle means nothing is attached.
        if (_outlineHandle == IntPtr.Zero)
            return;

        _outlines.Detach(_outlineHandle, this);
        _outlineHandle = IntPtr.Zero;
    }

    public void Dispose()
    {
        // Dispose runs once; later calls do not cancel or detach again.
        if (_disposed)
            return;

        _disposed = true;
        Scheduler.Cancel(_tick);
        DetachOutline();
    }

    /// <summary>
    /// One 50 ms scheduler is shared by all watchers rather than a timer per table.
    /// </summary>
    private static readonly ActionScheduler Scheduler = new(TimeSpan.FromMilliseconds(50));
}
