using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using App.Strings;
using Licensing;

namespace Input;

internal static class WindowEffects
{
	private const double BaseLength = 220.0;

	/// <summary>
	/// Runs the launch update while the splash holds at its logo. A found update shows a bar in
	/// <paramref name="slot"/> that fills with the download; the app then restarts into the new build,
	/// opening on the logo at the same spot. With nothing found, or a failed download or apply, the
	/// splash goes on to the main window.
	/// </summary>
	public static async Task RunLaunchUpdateAtLogo(LaunchUpdater update, Panel slot, Action stopCatching)
	{
		if (LaunchUpdater.ShouldSkip(await update.CheckTask))
		{
			return;
		}
		Window window = Window.GetWindow(slot);
		Border fill = new Border
		{
			Width = 0.0,
			HorizontalAlignment = HorizontalAlignment.Left,
			Background = ResourceBrush("UpdateBar", Colors.SeaGreen)
		};
		Border track = new Border
		{
			Width = BaseLength,
			Height = 4.0,
			Opacity = 0.0,
			Background = ResourceBrush("Surface2", Colors.DimGray),
			Child = fill
		};
		slot.Children.Add(track);
		FadeTo(track, 1.0, 200);
		string[] args = window == null
			? new[] { StringTable.StringAt502() }
			: new[] { StringTable.StringAt502(), Bound(window.Left), Bound(window.Top), Bound(window.Width), Bound(window.Height) };
		// Progress and the hide before the restart arrive on a worker thread.
		await update.DownloadAndApplyAsync(p => slot.Dispatcher.BeginInvoke(() => fill.Width = BaseLength * p / 100.0), args, () =>
		{
			stopCatching();
			slot.Dispatcher.Invoke(() => HideQuietly(window));
		});
		// Still running: the update was not applied, so the splash comes back and the bar goes.
		ShowQuietly(window);
		FadeTo(track, 0.0, 200);
	}

	private static string Bound(double value) => value.ToString("R", CultureInfo.InvariantCulture);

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
