/*
 * Puts window titles back: each recorded handle maps to a pair of strings, and restoring replaces
 * the first ordinal occurrence of the second string in the window's current title with the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Input;

internal static class WindowTitleRewriter
{
        static bool isActive;

        static readonly Dictionary<nint, (string, string)> originalTitles = new();

        const uint WM_SETTEXT = 0x000C;

        const uint SMTO_NORMAL = 0;

        const uint SMTO_ABORTIFHUNG = 0x0002;

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", CharSet = CharSet.Unicode)]
        private static extern nint SendMessageTimeout(nint hWnd, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);

        public static void RestoreAllTitles()
        {
            // Keys are copied first because RestoreTitle removes entries during the loop.
            foreach (var handle in originalTitles.Keys.ToList())
            {
                RestoreTitle(handle);
            }
        }

        private static void RestoreTitle(nint handle)
        {
            // The entry is removed before any check, so a closed window or a failed call is never
            // retried.
            if (!originalTitles.Remove(handle, out var entry))
            {
                return;
            }
            try
            {
                if (!WindowActivator.IsWindow(handle))
                {
                    return;
                }
                string title = GetTitle(handle);
                // Example: current title "A [x] B" with pair ("Game", "[x]") becomes "A Game B"; a
                // title without the second string is left as it is.
                int index = title.IndexOf(entry.Item2, StringComparison.Ordinal);
                if (index >= 0)
                {
                    SetTitle(handle, title[..index] + entry.Item1 + title[(index + entry.Item2.Length)..]);
                }
            }
            catch
            {
            }
        }

        static string GetTitle(nint handle)
            => NativeMethods.GetWindowTitle(handle);

        private static void SetTitle(nint handle, string title)
        {
            // Abort-if-hung with a 200 ms timeout keeps a hung window from blocking the caller;
            // the result is ignored.
            SendMessageTimeout(handle, WM_SETTEXT, nint.Zero, title, SMTO_ABORTIFHUNG, 200u, out _);
        }
}
