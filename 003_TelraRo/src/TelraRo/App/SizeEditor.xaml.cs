/*
 * Edits the Scale of an IScaled target through a slider (Bar) and a percent text box (Box),
 * writing each change straight into the target and raising Committed when an edit is finished.
 * Show copies the target's scale into both controls; the slider handler and the box commit both
 * write Scale and then refresh the box.
 */
namespace TelraRo.App;

using System;
using System.Windows.Controls;
using System.Windows.Input;
using TelraRo.Core.Engine;

/// <summary>
/// Shared editor for the selected toggle's <see cref="IScaled.Scale"/>: a slider and a percent box.
/// </summary>
public partial class SizeEditor : UserControl
{
	private IScaled? _config;
	private bool _loading;

	public SizeEditor()
	{
		InitializeComponent();
	}

	public event Action? Committed;

	/// <summary>
	/// Target is the selected toggle's entry only; setting it refreshes the controls.
	/// </summary>
	public IScaled? Config
	{
		get => _config;
		set
		{
			_config = value;
			Show();
		}
	}

	public void Show()
	{
		IScaled? c = _config;
		if (c is null)
		{
			return;
		}

		// The flag stops Bar_Changed from writing the slider's clamped value back into Scale while
		// the controls are being refreshed.
		_loading = true;
		Bar.Value = Math.Clamp(c.Scale, Bar.Minimum, Bar.Maximum);
		Box.Text = Math.Round(c.Scale * 100).ToString();
		_loading = false;
	}

	private void Bar_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
	{
		if (_loading || _config is not { } c)
		{
			return;
		}

		c.Scale = Math.Round(e.NewValue, 2);
		Box.Text = Math.Round(c.Scale * 100).ToString();
	}

	private void Bar_Released(object sender, MouseEventArgs e) => Committed?.Invoke();
	private void Bar_KeyUp(object sender, KeyEventArgs e) => Committed?.Invoke();

	private void Box_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Enter)
		{
			Box_Commit(sender, e);
		}
	}

	private void Box_Commit(object sender, System.Windows.RoutedEventArgs e)
	{
		if (_config is not { } c)
		{
			return;
		}

		if (int.TryParse(Box.Text.Trim().TrimEnd('%').Trim(), out int v))
		{
			// For example, "150%" becomes 1.5 and "5" is clamped to 10, giving 0.1; text that does
			// not parse leaves Scale unchanged, and Show then restores the box.
			c.Scale = Math.Clamp(v, 10, 500) / 100d;
		}

		Show();
		Committed?.Invoke();
	}
}
