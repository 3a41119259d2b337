/*
 * Turns three system-wide window events into managed events: foreground changes and window
 * reordering raise Changed, while window moves and resizes raise LocationChanged with the window's
 * handle. Install sets out-of-context hooks for every process and thread, so callbacks arrive
 * through the installing thread's message loop. Uninstall removes whichever hooks were set and
 * zeroes the handles, so Install can run again. Exceptions thrown by subscribers are swallowed so
 * one handler can't break event delivery.
 */
using System;
using System.Runtime.InteropServices;

namespace Input;

internal static class WinEventHooks
{
    private const uint EventSystemForeground = 3u;
    private const uint EventObjectReorder = 0x8004u;
    private const uint WinEventOutOfContext = 0u;
    private const uint EventObjectLocationChange = 0x800Bu;

    private static nint foregroundHook;
    private static nint reorderHook;
    private static nint locationHook;

    [DllImport("user32.dll", EntryPoint = "SetWinEventHook")]
    private static extern nint SetWinEventHook(uint min, uint max, nint hmod,
        WinEventProc proc, uint pid, uint tid, uint flags);

    [DllImport("user32.dll", EntryPoint = "UnhookWinEvent")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWinEvent(nint hook);

    /// <summary>Raised when the foreground window or the window stacking changes.</summary>
    internal static event Action? Changed;

    /// <summary>Raised with the window handle when a window moves or resizes.</summary>
    internal static event Action<nint>? LocationChanged;

    /// <summary>Follows foreground and stacking changes.</summary>
    internal static void AddChangeHandler(Action handler) => Changed += handler;

    internal static void RemoveChangeHandler(Action handler) => Changed -= handler;

    /// <summary>Follows window moves and resizes, with the moved window's handle.</summary>
    internal static void AddChangeHandler(Action<nint> handler) => LocationChanged += handler;

    internal static void RemoveChangeHandler(Action<nint> handler) => LocationChanged -= handler;

    internal static void Install()
    {
        // A non-zero foreground handle means the hooks are already in place, so a repeated call
        // does nothing.
        if (foregroundHook != nint.Zero) return;
        try
        {
            foregroundHook = SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, proc,
                0, 0, WinEventOutOfContext);
            reorderHook = SetWinEventHook(EventObjectReorder, EventObjectReorder, nint.Zero, proc,
                0, 0, WinEventOutOfContext);
            locationHook = SetWinEventHook(EventObjectLocationChange, EventObjectLocationChange, nint.Zero, proc,
                0, 0, WinEventOutOfContext);
        }
        catch { }
    }

    internal static void Uninstall()
    {
        if (foregroundHook != nint.Zero) UnhookWinEvent(foregroundHook);
        if (reorderHook != nint.Zero) UnhookWinEvent(reorderHook);
        if (locationHook != nint.Zero) UnhookWinEvent(locationHook);
        foregroundHook = reorderHook = locationHook = nint.Zero;
    }

    private static void OnWinEvent(nint hook, uint eventType, nint hwnd,
        int idObject, int idChild, uint thread, uint time)
    {
        if (eventType == EventObjectLocationChange)
        {
            // An idObject of 0 is the window itself; changes to a window's parts such as the caret
            // or cursor are ignored, as are events with no window.
            if (idObject != 0 || hwnd == nint.Zero) return;
            try { LocationChanged?.Invoke(hwnd); }
            catch { }
            return;
        }
        // Reorder events pass only for whole windows; foreground events pass regardless.
        if (eventType == EventObjectReorder && idObject != 0) return;
        try { Changed?.Invoke(); }
        catch { }
    }

    // Held in a static field so the callback is not collected while hooked.
    private static readonly WinEventProc proc = new WinEventProc(OnWinEvent);

    /// <summary>
    /// Matches the native callback signature that SetWinEventHook calls.
    /// </summary>
    private delegate void WinEventProc(nint hook, uint eventType, nint hwnd,
        int idObject, int idChild, uint thread, uint time);
}
