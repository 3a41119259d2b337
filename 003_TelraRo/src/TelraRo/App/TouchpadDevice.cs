using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace TelraRo.App;

/// <summary>
/// Precision-touchpad scrolling for one window through Windows' DirectManipulation: a two-finger
/// scroll the <c>accepts</c> test takes is reported as Begin, Scroll deltas, FlingBegin, Fling
/// deltas and End, in logical pixels (positive scrolls down). Attach gives null where
/// DirectManipulation is unavailable.
/// </summary>
public sealed class TouchpadDevice : IDisposable, TouchpadDevice.IViewportEventHandler
{
    /// <summary>
    /// DirectManipulation's pointer hit-test message. Only a contact passed to SetContact while
    /// this message is handled drives the viewport.
    /// </summary>
    private const int WmPointerHitTest = 0x0250;
    /// <summary>
    /// PT_TOUCHPAD. Touch and pen pointers fall through to WPF untouched.
    /// </summary>
    private const int PointerTypeTouchpad = 5;
    // INTERACTION | TRANSLATION_Y | TRANSLATION_INERTIA | RAILS_Y
    private const int Configuration = 0x1 | 0x4 | 0x80 | 0x200;
    /// <summary>
    /// With manual update the viewport moves only when Update is called. OnRendering calls it once
    /// a frame, so rendering must be on for the whole gesture and fling.
    /// </summary>
    private const int OptionManualUpdate = 0x4;
    /// <summary>
    /// DIRECTMANIPULATION_STATUS values. The other statuses, such as building or suspended, fall
    /// through the switch and report nothing.
    /// </summary>
    private const int StatusRunning = 3, StatusInertia = 4, StatusReady = 5;
    // The content is far taller than the viewport and parked in its middle, so a gesture never
    // meets its edge; it is parked again after every gesture.
    private const int ContentPages = 1000;

    private static readonly Guid ManagerClsid = new("54E211B6-3650-4F75-8334-FA359598E1C5");

    private readonly HwndSource _source;
    private readonly Func<Point, bool> _accepts;
    private readonly Action<TouchpadPhase, double> _input;
    private readonly IManager _manager;
    private readonly IUpdateManager _updates;
    private readonly IViewport _viewport;
    private readonly uint _cookie;
    /// <summary>
    /// Sizes start at 1, so Park never sets an empty viewport or content rect.
    /// </summary>
    private int _width = 1, _height = 1;
    /// <summary>
    /// Starting at Ready means a first Ready report is swallowed by the equality check, and the
    /// first Running report always gives Begin.
    /// </summary>
    private int _status = StatusReady;
    private double _lastY;
    private bool _rendering;
    private bool _disposed;

    private TouchpadDevice(HwndSource source, Func<Point, bool> accepts, Action<TouchpadPhase, double> input)
    {
        _source = source;
        _accepts = accepts;
        _input = input;
        // Throws COMException where the class is not registered; Attach turns that into null.
        _manager = (IManager)Activator.CreateInstance(Type.GetTypeFromCLSID(ManagerClsid, true)!)!;
        Guid iid = typeof(IUpdateManager).GUID;
        _manager.GetUpdateManager(ref iid, out object updates);
        _updates = (IUpdateManager)updates;
        iid = typeof(IViewport).GUID;
        // Stays null where a viewport is not made.
        _manager.CreateViewport(IntPtr.Zero, source.Handle, ref iid, out object viewport);
        _viewport = (IViewport)viewport;
        _viewport.ActivateConfiguration(Configuration);
        _viewport.SetViewportOptions(OptionManualUpdate);
        // The handler is registered before Enable, so no status change is missed.
        _viewport.AddEventHandler(source.Handle, this, out _cookie);
        SetSize(1, 1);
        _viewport.Enable();
        _manager.Activate(source.Handle);
        // The hook is added last, so no hit test reaches SetContact before the viewport is enabled
        // and the manager activated.
        source.AddHook(Hook);
    }

    public static TouchpadDevice? Attach(HwndSource source, Func<Point, bool> accepts, Action<TouchpadPhase, double> input)
    {
        // Only these interop failures give null. Any other exception propagates to the caller.
        try { return new TouchpadDevice(source, accepts, input); }
        catch (Exception ex) when (ex is COMException or InvalidCastException or EntryPointNotFoundException or DllNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The scroll area's size in device pixels.</summary>
    public void SetSize(int width, int height)
    {
        // Zero or negative sizes clamp to 1, keeping the content rect non-empty.
        _width = Math.Max(1, width);
        _height = Math.Max(1, height);
        var rect = new Rect32 { Right = _width, Bottom = _height };
        _viewport.SetViewportRect(ref rect);
        Park();
    }

    private void Park()
    {
        Guid iid = typeof(IContent).GUID;
        _viewport.GetPrimaryContent(ref iid, out object content);
        var rect = new Rect32 { Right = _width, Bottom = _height * ContentPages };
        ((IContent)content).SetContentRect(ref rect);
        // Integer division, so ContentPages / 2 is 500. With a height of 600 the content is
        // 600,000 tall and the viewport sits at 300,000.
        float top = _height * (ContentPages / 2);
        // Not animated, so the viewport jumps at once. The transform update this causes is ignored
        // outside Running or Inertia.
        _viewport.ZoomToRect(0, top, _width, top + _height, false);
        // The content's y translation is the negative of the viewport's top, so deltas count from
        // -300,000 in the example.
        _lastY = -top;
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmPointerHitTest) return IntPtr.Zero;
        // The pointer id is the low word of wParam.
        uint pointer = (uint)(wParam.ToInt64() & 0xFFFF);
        // The point is in screen pixels, packed as two signed shorts.
        var at = new Point((short)(lParam.ToInt64() & 0xFFFF), (short)((lParam.ToInt64() >> 16) & 0xFFFF));
        // The point given to the accepts test is in screen device pixels, not WPF logical units.
        if (GetPointerType(pointer, out int type) && type == PointerTypeTouchpad && _accepts(at))
        {
            _viewport.SetContact(pointer);
            // Marks the message handled, so WPF does not process the contact itself.
            handled = true;
        }
        return IntPtr.Zero;
    }

    // Manual-update viewports move only when asked, once a frame while a gesture or fling runs.
    private void OnRendering(object? sender, EventArgs e) => _updates.Update(IntPtr.Zero);

    private void SetRendering(bool on)
    {
        // Guards the event so it is subscribed at most once. A second += would call Update twice a
        // frame, and a single -= would then leave one subscription behind.
        if (on == _rendering) return;
        _rendering = on;
        if (on) CompositionTarget.Rendering += OnRendering;
        else CompositionTarget.Rendering -= OnRendering;
    }

    void IViewportEventHandler.OnViewportStatusChanged(IViewport viewport, int current, int previous)
    {
        // Repeated reports of the same status are dropped, so Begin and End are not sent twice.
        // After Dispose nothing reaches the input callback.
        if (_disposed || current == _status) return;
        _status = current;
        switch (current)
        {
            case StatusRunning:
                SetRendering(true);
                _input(TouchpadPhase.Begin, 0);
                break;
            case StatusInertia:
                _input(TouchpadPhase.FlingBegin, 0);
                break;
            case StatusReady:
                SetRendering(false);
                _input(TouchpadPhase.End, 0);
                // Re-centres the content so the next gesture again starts far from both edges. It
                // also resets _lastY.
                Park();
                break;
        }
    }

    void IViewportEventHandler.OnViewportUpdated(IViewport viewport)
    {
    }

    void IViewportEventHandler.OnContentUpdated(IViewport viewport, IContent content)
    {
        // Only movement during a gesture or fling is reported. This keeps Park's own jump from
        // turning into a scroll.
        if (_disposed || _status is not (StatusRunning or StatusInertia)) return;
        var matrix = new float[6];
        // A 2D affine matrix {m11, m12, m21, m22, dx, dy}, so index 5 is the y translation.
        content.GetContentTransform(matrix, 6);
        double y = matrix[5];
        // Content moving up (y falling) is a scroll down.
        double devicePx = _lastY - y;
        _lastY = y;
        // Frames with no vertical movement send nothing.
        if (devicePx == 0) return;
        // Converts device pixels to logical pixels. At 150% scaling M22 is 1/1.5, so 30 device
        // pixels become 20. Without a composition target the factor is 1.
        double px = devicePx * (_source.CompositionTarget?.TransformFromDevice.M22 ?? 1);
        _input(_status == StatusInertia ? TouchpadPhase.Fling : TouchpadPhase.Scroll, px);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so callbacks arriving during teardown are ignored.
        _disposed = true;
        SetRendering(false);
        _source.RemoveHook(Hook);
        // COM failures while tearing down are swallowed, so Dispose does not throw for them.
        try
        {
            _viewport.RemoveEventHandler(_cookie);
            _viewport.Abandon();
            _manager.Deactivate(_source.Handle);
        }
        catch (COMException)
        {
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetPointerType(uint pointerId, out int pointerType);

    /// <summary>
    /// Sequential layout matching Win32 RECT. The field order must stay left, top, right, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect32
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// COM interop binds by slot. Members must stay in vtable order, including unused ones, or
    /// later calls land on the wrong method.
    /// </summary>
    [ComImport, Guid("FBF5D3B4-70C7-4163-9322-5A6F660D6FBC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IManager
    {
        void Activate(IntPtr window);
        void Deactivate(IntPtr window);
        void RegisterHitTestTarget(IntPtr window, IntPtr hitTestWindow, int type);
        void ProcessInput(IntPtr message, [MarshalAs(UnmanagedType.Bool)] out bool handled);
        void GetUpdateManager(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object manager);
        void CreateViewport(IntPtr frameInfo, IntPtr window, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object viewport);
        void CreateContent(IntPtr frameInfo, ref Guid clsid, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object content);
    }

    [ComImport, Guid("B0AE62FD-BE34-46E7-9CAA-D361FACBB9CC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUpdateManager
    {
        void RegisterWaitHandleCallback(IntPtr handle, IntPtr handler, out uint cookie);
        void UnregisterWaitHandleCallback(uint cookie);
        void Update(IntPtr frameInfo);
    }

    [ComImport, Guid("28B85A3D-60A0-48BD-9BA1-5CE8D9EA3A6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IViewport
    {
        void Enable();
        void Disable();
        void SetContact(uint pointerId);
        void ReleaseContact(uint pointerId);
        void ReleaseAllContacts();
        void GetStatus(out int status);
        void GetTag(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object obj, out uint id);
        void SetTag([MarshalAs(UnmanagedType.IUnknown)] object obj, uint id);
        void GetViewportRect(out Rect32 rect);
        void SetViewportRect(ref Rect32 rect);
        void ZoomToRect(float left, float top, float right, float bottom, [MarshalAs(UnmanagedType.Bool)] bool animate);
        /// <summary>
        /// SizeParamIndex = 1 makes the count argument the marshalled array length.
        /// </summary>
        void SetViewportTransform([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] float[] matrix, uint count);
        void SyncDisplayTransform([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] float[] matrix, uint count);
        void GetPrimaryContent(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object content);
        void AddContent(IContent content);
        void RemoveContent(IContent content);
        void SetViewportOptions(int options);
        void AddConfiguration(int configuration);
        void RemoveConfiguration(int configuration);
        void ActivateConfiguration(int configuration);
        void SetManualGesture(int configuration);
        void SetChaining(int enabledTypes);
        void AddEventHandler(IntPtr window, IViewportEventHandler handler, out uint cookie);
        void RemoveEventHandler(uint cookie);
        void SetInputMode(int mode);
        void SetUpdateMode(int mode);
        void Stop();
        void Abandon();
    }

    [ComImport, Guid("B89962CB-3D89-442B-BB58-5098FA0F9F16"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IContent
    {
        void GetContentRect(out Rect32 rect);
        void SetContentRect(ref Rect32 rect);
        void GetViewport(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object viewport);
        void GetTag(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object obj, out uint id);
        void SetTag([MarshalAs(UnmanagedType.IUnknown)] object obj, uint id);
        /// <summary>
        /// [Out] is needed for the native side's writes to come back into the managed array.
        /// </summary>
        void GetOutputTransform([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] float[] matrix, uint count);
        void GetContentTransform([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] float[] matrix, uint count);
        void SyncContentTransform([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] float[] matrix, uint count);
    }

    [ComImport, Guid("952121DA-D69F-45F9-B0F9-F23944321A6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IViewportEventHandler
    {
        void OnViewportStatusChanged(IViewport viewport, int current, int previous);
        void OnViewportUpdated(IViewport viewport);
        void OnContentUpdated(IViewport viewport, IContent content);
    }
}
