/*
 * Asks the Desktop Window Manager to draw a window with rounded corners by setting its
 * corner-preference attribute to the round value.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TelraRo.App;

public static class WindowCorners
{
    private const int DwmWindowCornerPreference = 33;
    private const int DwmCornerRound = 2;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hWnd, int attribute, ref int value, int size);

    public static void Round(Window window)
    {
        try
        {
            nint handle = new WindowInteropHelper(window).Handle;
            // Without a native handle there is nothing to style yet, so the call returns.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            int preference = DwmCornerRound;
            // The returned HRESULT is discarded, so a system that rejects this attribute leaves
            // the corners as they were and raises no error.
            DwmSetWindowAttribute(handle, DwmWindowCornerPreference, ref preference, Marshal.SizeOf<int>());
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }
}
