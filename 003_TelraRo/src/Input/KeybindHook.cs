using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using TelraRo.Core.Engine;

namespace Input;

/// <summary>
/// Listens to keys and the extra mouse buttons system-wide. A press that matches a ready keybind
/// while a followed table is the foreground window is kept from the table and clicks the binding's
/// spot on it instead.
/// </summary>
internal sealed class KeybindHook : IDisposable
{
    private const int WhKeyboardLl = 13, WhMouseLl = 14;
    private const int WmKeyDown = 0x100, WmSysKeyDown = 0x104, WmMButtonDown = 0x207, WmXButtonDown = 0x20B;
    private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;

    private readonly Func<IReadOnlyList<Keybind>> _binds;
    private readonly Func<nint, bool> _isTable;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    // Held in fields so the callbacks are not collected while hooked.
    private readonly HookProc _keyboard, _mouse;
    private readonly nint _keyboardHook, _mouseHook;

    public KeybindHook(Func<IReadOnlyList<Keybind>> binds, Func<nint, bool> isTable)
    {
        _binds = binds;
        _isTable = isTable;
        _keyboard = OnKeyboard;
        _mouse = OnMouse;
        nint module = GetModuleHandle(null);
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboard, module, 0);
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouse, module, 0);
    }

    private nint OnKeyboard(int code, nint message, nint data)
    {
        if (code >= 0 && (message == WmKeyDown || message == WmSysKeyDown) && Press(Marshal.ReadInt32(data)))
            return 1;
        return CallNextHookEx(_keyboardHook, code, message, data);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0)
        {
            // The button number of an X button sits in the high word of mouseData, after the point.
            int vk = message == WmMButtonDown ? Keybind.MouseMiddle
                : message == WmXButtonDown ? Keybind.FromXButton(Marshal.ReadInt32(data, 8) >> 16)
                : 0;
            if (vk != 0 && Press(vk))
                return 1;
        }
        return CallNextHookEx(_mouseHook, code, message, data);
    }

    // True when the press was taken by a binding.
    private bool Press(int vk)
    {
        int mods = (Down(VkControl) ? Keybind.Ctrl : 0) | (Down(VkMenu) ? Keybind.Alt : 0) | (Down(VkShift) ? Keybind.Shift : 0);
        Keybind? bind = _binds().FirstOrDefault(b => b.IsReady && b.Vk == vk && b.Mods == mods);
        nint window = NativeMethods.GetForegroundWindow();
        if (bind is null || !_isTable(window))
            return false;
        // The click is sent after the hook returns; input sent from inside a hook would wait on it.
        _dispatcher.BeginInvoke(() => Click(window, bind.X, bind.Y));
        return true;
    }

    private static bool Down(int vk) => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;

    // A left click at the fractions (x, y) of the window, with the cursor put back afterwards.
    private static void Click(nint window, double x, double y)
    {
        if (!WindowActivator.TryGetWindowBounds(window, out var b) || !NativeMethods.GetCursorPos(out var was))
            return;
        SetCursorPos(b.Left + (int)Math.Round(x * (b.Right - b.Left)), b.Top + (int)Math.Round(y * (b.Bottom - b.Top)));
        var inputs = new[] { MouseInput(0x0002), MouseInput(0x0004) }; // left down, left up
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<InputRecord>());
        SetCursorPos(was.X, was.Y);
    }

    private static InputRecord MouseInput(uint flags) => new() { Type = 0, Mouse = new MouseData { Flags = flags } };

    public bool Disposed { get; private set; }

    public void Dispose()
    {
        if (Disposed) return;
        Disposed = true;
        if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseData
    {
        public int X, Y;
        public uint MouseDataValue, Flags, Time;
        public nint ExtraInfo;
    }

    // INPUT with only the mouse member; the union is padded to the keyboard/hardware size.
    [StructLayout(LayoutKind.Sequential)]
    private struct InputRecord
    {
        public uint Type;
        public MouseData Mouse;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, InputRecord[] inputs, int size);
}
