/*
 * Adds the system-menu, minimize-box and maximize-box bits to a window's native style and keeps
 * every other style bit as it was.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TelraRo.App;

public static class WindowAnimations
{
    private const int GwlStyle = -16;
    private const long WsSysMenu = 0x80000L;
    private const long WsMinimizeBox = 0x20000L;
    private const long WsMaximizeBox = 0x10000L;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hWnd, int index, nint newValue);

    public static void Enable(Window window)
    {
        try
        {
            nint handle = new WindowInteropHelper(window).Handle;
            // A zero handle means the native window does not exist yet, so nothing changes, and
            // the call has to come after the handle is created.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            long style = GetWindowLongPtr(handle, GwlStyle).ToInt64();
            // OR only sets bits, so repeated calls change nothing further. A missing user32 or
            // entry point is swallowed below, but other exceptions still propagate.
            style |= WsSysMenu | WsMinimizeBox | WsMaximizeBox;
            SetWindowLongPtr(handle, GwlStyle, new IntPtr(style));
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }
}
