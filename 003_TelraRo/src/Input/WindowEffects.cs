using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Input;

internal static class WindowEffects
{
	private const double BaseLength = 220.0;

	/// <summary>
	/// Hiding is best effort. Exceptions are swallowed, and a null or already hidden window is
	/// ignored.
	/// </summary>
	private static void HideQuietly(Window window)
	{
		try
		{
			if (window != null && window.IsVisible)
			{
				window.Hide();
			}
		}
		catch
		{
		}
	}

	private static void ShowQuietly(Window window)
	{
		try
		{
			if (window != null && !window.IsVisible)
			{
				window.Show();
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Falls back to a solid brush when the key is absent or does not resolve to a Brush.
	/// </summary>
	private static Brush ResourceBrush(string key, Color fallback)
	{
		Brush brush = Application.Current.TryFindResource(key) as Brush;
		if (brush == null)
		{
			brush = new SolidColorBrush(fallback);
		}
		return brush;
	}

	private static void FadeTo(UIElement element, double opacity, int milliseconds)
	{
		// Only the target is given, so the fade starts from the current opacity and then keeps the
		// final value.
		DoubleAnimation doubleAnimation = new DoubleAnimation(opacity, TimeSpan.FromMilliseconds(milliseconds));
		doubleAnimation.EasingFunction = new QuadraticEase
		{
			EasingMode = EasingMode.EaseOut
		};
		element.BeginAnimation(UIElement.OpacityProperty, doubleAnimation);
	}
}
