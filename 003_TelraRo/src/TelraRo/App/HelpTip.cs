using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Strings;

namespace TelraRo.App;

/// <summary>
/// Attached behaviour around WPF's standard <see cref="ToolTip"/>: wraps the element's tooltip
/// content in a ToolTip and closes it when the element loses the mouse, is hidden or unloaded,
/// when the mouse wheel turns anywhere in the host window, when a ScrollViewer containing the
/// element scrolls, or when the window is deactivated. The window hooks are held only while the
/// tooltip is open.
/// </summary>
public static class HelpTip
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(StringTable.StringAt60(), typeof(bool), typeof(HelpTip),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);
    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Deferred to Loaded so that a ToolTip set after HelpTip.Enabled (e.g. XAML attribute
        // order) has already been applied.
        if (d is FrameworkElement fe && e.NewValue is true)
            fe.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        var fe = (FrameworkElement)sender;
        // Unloading and reloading raises Loaded again; the ToolTip check keeps a second wrapper
        // and second controller from being made.
        if (fe.ToolTip is null or ToolTip) return;      // nothing to wrap, or already wrapped on an earlier load
        var tip = new ToolTip { Content = fe.ToolTip };
        fe.ToolTip = tip;
        AttachTo(fe, tip);
    }

    private static void AttachTo(FrameworkElement owner, ToolTip tip)
    {
        // The controller lives through the event subscriptions on the tooltip and target.
        var controller = new TooltipController(tip, owner);
        controller.tooltip.Opened += controller.AttachToHostWindow;
        controller.tooltip.Closed += controller.OnTooltipClosed;
        controller.target.MouseLeave += controller.OnTargetMouseLeave;
        controller.target.IsVisibleChanged += controller.OnTargetVisibilityChanged;
        controller.target.Unloaded += controller.OnTargetUnloaded;
    }

    private sealed class TooltipController
    {
        public ToolTip tooltip;
        public FrameworkElement target;
        public Window? hostWindow;

        public TooltipController(ToolTip tooltip, FrameworkElement target)
        {
            this.tooltip = tooltip;
            this.target = target;
            hostWindow = null;
        }

        internal void CloseTooltip()
        {
            tooltip.IsOpen = false;
        }

        internal void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            CloseTooltip();
        }

        internal void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // viewport resize/content-extent-only changes aren't a scroll at all
            if (e.VerticalChange == 0 && e.HorizontalChange == 0) return;
            // Only scrolls of a ScrollViewer that contains the target close it, so unrelated lists
            // in the window leave it open.
            if (e.OriginalSource is ScrollViewer sv && sv.IsAncestorOf(target)) CloseTooltip();
        }

        internal void OnHostWindowDeactivated(object? sender, EventArgs e)
        {
            CloseTooltip();
        }

        internal void DetachFromHostWindow()
        {
            if (hostWindow is null) return;
            // Removal needs delegates equal to the added ones; delegates over the same instance
            // method and target compare equal.
            hostWindow.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnPreviewMouseWheel));
            hostWindow.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            hostWindow.Deactivated -= OnHostWindowDeactivated;
            hostWindow = null;
        }

        internal void AttachToHostWindow(object sender, RoutedEventArgs e)
        {
            // Drops hooks from an earlier opening, possibly on another window, before hooking the
            // current one.
            DetachFromHostWindow();
            hostWindow = Window.GetWindow(target);
            if (hostWindow is null) return;
            // Using handledEventsToo means the tooltip still closes when a child control has
            // marked the event handled.
            hostWindow.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnPreviewMouseWheel), handledEventsToo: true);
            hostWindow.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged), handledEventsToo: true);
            hostWindow.Deactivated += OnHostWindowDeactivated;
        }

        internal void OnTooltipClosed(object sender, RoutedEventArgs e)
        {
            DetachFromHostWindow();
        }

        internal void OnTargetMouseLeave(object sender, MouseEventArgs e)
        {
            CloseTooltip();
        }

        internal void OnTargetVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!target.IsVisible) CloseTooltip();
        }

        internal void OnTargetUnloaded(object sender, RoutedEventArgs e)
        {
            CloseTooltip();
            // Unloading may happen without a Closed event, so the window hooks are released here
            // as well.
            DetachFromHostWindow();
        }
    }
}
