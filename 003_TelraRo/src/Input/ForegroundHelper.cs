using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Input;

internal static class ForegroundHelper
{
    private const uint FlashCaption = 1;
    private const uint FlashTray = 2;
    private const uint FlashTimerNoForeground = 12;

    public static void ForceForeground(Window p)
    {
        try
        {
            // A minimized window is restored first so that activation can actually show it.
            if (p.WindowState == WindowState.Minimized)
            {
                p.WindowState = WindowState.Normal;
            }

            nint q = new WindowInteropHelper(p).Handle;
            // Topmost temporarily lifts the window above others. It is reset below and in the
            // catch so it never stays pinned.
            p.Topmost = true;
            p.Activate();
            nint r = NativeMethods.GetForegroundWindow();
            if (q != IntPtr.Zero && r != q)
            {
                uint s = NativeMethods.GetWindowThreadProcessId(r, out _);
                uint t = NativeMethods.GetCurrentThreadId();
                // Input is attached only when the foreground thread is known and differs from
                // ours. Detaching happens only if the attach succeeded.
                bool x = s != 0
                    && s != t
                    && NativeMethods.AttachThreadInput(t, s, true);
                NativeMethods.SetForegroundWindow(q);
                if (x)
                {
                    NativeMethods.AttachThreadInput(t, s, false);
                }

                // If the foreground switch was refused, the caption and taskbar button flash
                // instead. Flag 12 keeps flashing until the window comes to the front.
                if (NativeMethods.GetForegroundWindow() != q)
                {
                    FlashInfo v = new FlashInfo
                    {
                        Size = (uint)Marshal.SizeOf<FlashInfo>(),
                        Window = q,
                        Flags = FlashCaption | FlashTray | FlashTimerNoForeground,
                        FlashCount = 5
                    };
                    FlashWindowEx(ref v);
                }
            }

            p.Topmost = false;
            p.Focus();
        }
        catch
        {
            p.Topmost = false;
        }
    }

    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    private static extern bool FlashWindowEx(ref FlashInfo p0);

    /// <summary>
    /// Field order and sizes must match the native FLASHWINFO layout. A zero Timeout uses the
    /// default blink rate.
    /// </summary>
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint FlashCount;
        public uint Timeout;
    }
}
