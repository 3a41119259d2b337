/*
 * Declares Win32 entry points for enumerating top-level windows and for reading the foreground
 * window, the cursor position and the window under a point. They also walk ancestors, read titles,
 * rectangles and owning thread and process, move, show and activate windows, attach thread input
 * and poll key state. GetWindowTitle wraps GetWindowText with a fixed buffer, and NativePoint
 * mirrors the two-int Win32 POINT layout.
 */
using System;
using System.Runtime.InteropServices;

namespace Input;

internal static class NativeMethods
{
    /// <summary>
    /// Return true to keep EnumWindows going; returning false ends the enumeration early.
    /// </summary>
    internal delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] internal static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
    [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern bool GetCursorPos(out NativePoint pt);
    [DllImport("user32.dll")] internal static extern IntPtr WindowFromPoint(NativePoint pt);
    [DllImport("user32.dll")] internal static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetWindowText(IntPtr hwnd, System.Text.StringBuilder sb, int max);
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr hwnd, out WindowActivator.WindowRect r);
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("kernel32.dll")] internal static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr hwnd, int cmd);
    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
    /// <summary>
    /// The high-order bit of the result is set while the key is down, so a negative short means the
    /// key is pressed.
    /// </summary>
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Titles longer than 1023 characters come back truncated; the returned length is ignored, so a
    /// window without a title yields an empty string.
    /// </summary>
    internal static string GetWindowTitle(IntPtr hwnd) { var sb = new System.Text.StringBuilder(1024); GetWindowText(hwnd, sb, sb.Capacity); return sb.ToString(); }

    internal struct NativePoint
    {
        public int X;
        public int Y;
    }
}
