/*
 * Brings a WPF window in front of others. It restores the window if minimized, raises it to
 * topmost and activates it. If another window still holds the foreground, it briefly links this
 * thread's input to that window's thread around SetForegroundWindow. If the window is still not in
 * front afterwards, it flashes the caption and taskbar button instead.
 */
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

    public static void ForceForeground(Window window)
    {
        try
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            // The handle is zero when the window has no native source yet, and then only the WPF
            // Activate, Topmost and Focus steps run.
            nint handle = new WindowInteropHelper(window).Handle;
            window.Topmost = true;
            window.Activate();
            nint foreground = NativeMethods.GetForegroundWindow();
            if (handle != IntPtr.Zero && foreground != handle)
            {
                uint foregroundThread = NativeMethods.GetWindowThreadProcessId(foreground, out _);
                uint currentThread = NativeMethods.GetCurrentThreadId();
                // The short-circuit skips attaching when the foreground thread is unknown (0) or
                // is this thread, and the detach below runs only after a successful attach.
                bool attached = foregroundThread != 0
                    && foregroundThread != currentThread
                    && NativeMethods.AttachThreadInput(currentThread, foregroundThread, true);
                NativeMethods.SetForegroundWindow(handle);
                if (attached)
                {
                    NativeMethods.AttachThreadInput(currentThread, foregroundThread, false);
                }

                if (NativeMethods.GetForegroundWindow() != handle)
                {
                    FlashInfo info = new FlashInfo
                    {
                        Size = (uint)Marshal.SizeOf<FlashInfo>(),
                        Window = handle,
                        Flags = FlashCaption | FlashTray | FlashTimerNoForeground,
                        FlashCount = 5
                    };
                    FlashWindowEx(ref info);
                }
            }

            // Topmost is raised only to win the z-order, so it is cleared here and in the catch to
            // avoid leaving the window pinned above others.
            window.Topmost = false;
            window.Focus();
        }
        catch
        {
            window.Topmost = false;
        }
    }

    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    private static extern bool FlashWindowEx(ref FlashInfo p0);

    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint FlashCount;
        public uint Timeout;
    }
}
