namespace TelraRo.App;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// Pixel-based mouse wheel scrolling for a <see cref="ScrollViewer"/>: each notch moves the offset by a fixed
/// number of pixels, clamped to the scrollable range, and the event is marked handled.
/// </summary>
public static class SmoothScroll
{
	public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
		"Enabled", typeof(bool), typeof(SmoothScroll), new PropertyMetadata(false, OnEnabled));

	public static bool GetEnabled(DependencyObject d) => (bool) d.GetValue(EnabledProperty);

	public static void SetEnabled(DependencyObject d, bool v) => d.SetValue(EnabledProperty, v);

	private static void OnEnabled(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not ScrollViewer sv)
		{
			return;
		}

		// Set on enable and disable alike; the handler is removed before any add so toggling twice
		// never attaches it twice.
		sv.CanContentScroll = false; // pixel offsets; item-count scrolling would discard the fractional step
		sv.PreviewMouseWheel -= Wheel;
		if ((bool) e.NewValue)
		{
			sv.PreviewMouseWheel += Wheel;
		}
	}

	private static void Wheel(object sender, MouseWheelEventArgs e)
	{
		ScrollViewer sv = (ScrollViewer) sender;
		// Returns without handling when there is nothing to scroll, so the wheel bubbles to an
		// outer scroller.
		if (e.Handled || sv.ScrollableHeight <= 0)
		{
			return;
		}

		// A standard notch is 120 delta: one notch down (−120) moves 40 pixels further, clamped to
		// 0…ScrollableHeight.
		sv.ScrollToVerticalOffset(Math.Clamp(sv.VerticalOffset - e.Delta / (double) 120 * PixelsPerNotch, 0, sv.ScrollableHeight));
		e.Handled = true;
	}

	private const double PixelsPerNotch = 40;
}
