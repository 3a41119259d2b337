/*
 * Draws decimal values as a line scaled to the control's size, with a dotted baseline at zero, and
 * shows a popup for the point under the pointer. Set stores the values and rebuilds the pens, and
 * OnRender maps each value to a point through X and Y. OnMouseMove picks the hovered index,
 * repaints the marker and calls Info to fill and place the popup. Hide closes the popup and clears
 * the index when the pointer leaves, the control unloads or it becomes hidden.
 */
namespace TelraRo.App;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using global::App.Strings;
using TelraRo.App.Overlay;

/// <summary>
/// Cumulative values drawn as a line over a dotted zero baseline, one x step per value.
/// <para>
/// Hovering a point opens a popup with its number, its step from the previous value and the cumulative total,
/// and marks the point on the line. Values travel as decimal.
/// </para>
/// </summary>
public sealed class Sparkline : FrameworkElement
{
	private const double lineWidth = 2;
	private const double popupWidth = 128;
	private const double popupHeight = 66;
	private const double popupGap = 4;

	private decimal[] _values = [];
	private Pen _pen = new(Brushes.Gray, 1.5);
	private Pen _base = new(Brushes.Gray, 1);
	private Brush _line = Brushes.Gray;
	/// <summary>
	/// Index of the hovered point, or -1 when there is none; OnRender draws the marker only when it
	/// is non-negative.
	/// </summary>
	private int _hot = -1;
	private readonly Popup _pop;
	private readonly TextBlock _heading, _surplus, _totalLine;
	/// <summary>
	/// Kept as a separate run after the fixed label so that each hover changes only the number and
	/// its colour.
	/// </summary>
	private readonly Run _total = new();

	public Sparkline()
	{
		Cursor = Cursors.Arrow;

		_heading = new()
		{
			FontSize = 11,
			Foreground = Resource(StringTable.StringAt136()),
		};
		_surplus = new()
		{
			FontSize = 15,
			FontWeight = FontWeights.SemiBold,
			FontFamily = (FontFamily) Application.Current.FindResource(StringTable.StringAt314()),
		};
		_total.FontFamily = (FontFamily) Application.Current.FindResource(StringTable.StringAt314());
		_total.Foreground = Resource(StringTable.StringAt236());
		_totalLine = new()
		{
			FontSize = 11,
			Foreground = Resource(StringTable.StringAt136()),
		};
		_totalLine.Inlines.Add(new Run(StringTable.StringAt315()));
		_totalLine.Inlines.Add(_total);

		StackPanel panel = new();
		panel.Children.Add(_heading);
		panel.Children.Add(_surplus);
		panel.Children.Add(_totalLine);

		// Relative placement makes the offsets chart coordinates, and StaysOpen keeps the popup
		// open until Hide closes it.
		_pop = new()
		{
			AllowsTransparency = true,
			PopupAnimation = PopupAnimation.None,
			StaysOpen = true,
			Placement = PlacementMode.Relative,
			PlacementTarget = this,
			IsHitTestVisible = false,
		};
		_pop.Child = new Border
		{
			Width = popupWidth,
			Background = Resource(StringTable.StringAt316()),
			BorderBrush = Resource(StringTable.StringAt24()),
			BorderThickness = new(1),
			CornerRadius = new(8),
			Padding = new(10, 8, 10, 8),
			Child = panel,
		};
		IsVisibleChanged += (_, _) =>
		{
			if (!IsVisible)
			{
				Hide();
			}
		};
		Unloaded += (_, _) => Hide();
	}

	private static Brush Resource(string key) => (Brush) Application.Current.FindResource(key);

	internal static Brush BrushForValue(decimal surplus) => Resource(CurrencyFormat.IsZero(surplus) ? StringTable.StringAt236() : surplus > 0 ? StringTable.StringAt135() : StringTable.StringAt134());

	public void Set(decimal[] values, Brush line, Brush baseline)
	{
		_values = values;
		_line = line;
		_pen = new(line, lineWidth)
		{
			LineJoin = PenLineJoin.Round,
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round,
		};
		// Cloned so that the opacity change applies only to this pen; the caller's brush may be
		// shared or frozen.
		Brush faded = baseline.Clone();
		faded.Opacity = 0.35;
		_base = new(faded, 1)
		{
			DashStyle = DashStyles.Dot,
		};
		// If the new array is shorter, the marker moves to the last point, for example from 9 to 4
		// for five values; an empty array gives -1, and the popup is hidden.
		if (_hot >= values.Length) // value count changed under a pointer left on the chart
		{
			_hot = values.Length - 1;
		}

		InvalidateVisual();
		if (_hot >= 0)
		{
			Info();
		}
		else
		{
			Hide();
		}
	}

	/// <summary>
	/// Spaces the points evenly between the two margins: at width 104 with 6 values the step is
	/// (104-4)/5 = 20, giving x = 2, 22 … 102.
	/// </summary>
	private double X(int i) => _values.Length < 2 ? lineWidth : lineWidth + i * (ActualWidth - lineWidth * 2) / (_values.Length - 1);
	/// <summary>
	/// The range always includes zero so that the baseline stays inside the control; for values
	/// [-10, 30] at height 44, Y(30)=2, Y(0)=32 and Y(-10)=42. Values that are all zero would give
	/// a zero span, so the span becomes 1.
	/// </summary>
	private double Y(double v)
	{
		double min = Math.Min(0, (double) _values.Min());
		double max = Math.Max(0, (double) _values.Max());
		double span = max - min;
		if (span <= 0)
		{
			span = 1;
		}

		return lineWidth + (max - v) / span * (ActualHeight - lineWidth * 2);
	}

	protected override void OnRender(DrawingContext dc)
	{
		double w = ActualWidth;
		double h = ActualHeight;
		// The transparent fill makes the whole area hit-testable, so mouse moves arrive between
		// the line segments too.
		dc.DrawRectangle(Brushes.Transparent, null, new(0, 0, w, h));
		if (_values.Length < 2)
		{
			return;
		}

		double y0 = Y(0);
		dc.DrawLine(_base, new(0, y0), new(w, y0));

		StreamGeometry g = new();
		using (StreamGeometryContext c = g.Open())
		{
			for (int i = 0; i < _values.Length; i++)
			{
				Point p = new(X(i), Y((double) _values[i]));
				if (i == 0)
				{
					c.BeginFigure(p, false, false);
				}
				else
				{
					c.LineTo(p, isSmoothJoin: true, isStroked: true);
				}
			}
		}

		g.Freeze();
		dc.DrawGeometry(null, _pen, g);

		if (_hot >= 0)
		{
			dc.DrawEllipse(_line, new(Resource(StringTable.StringAt317()), 1.5), new(X(_hot), Y((double) _values[_hot])), 4, 4);
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (_values.Length < 2 || ActualWidth <= lineWidth * 2)
		{
			return;
		}

		// Inverts X: at width 104 with 6 values, pointer x=50 gives 48*5/100 = 2.4, which rounds
		// to index 2; the clamp covers pointers in the margins.
		int i = (int) Math.Round((e.GetPosition(this).X - lineWidth) * (_values.Length - 1) / (ActualWidth - lineWidth * 2));
		i = Math.Clamp(i, 0, _values.Length - 1);
		if (i == _hot)
		{
			return;
		}

		_hot = i;
		InvalidateVisual();
		Info();
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		Hide();
	}

	private void Hide()
	{
		_pop.IsOpen = false;
		// The popup is always closed, but a repaint is needed only when a marker was showing.
		if (_hot < 0)
		{
			return;
		}

		_hot = -1;
		InvalidateVisual();
	}

	private void Info()
	{
		if (_hot < 0 || _hot >= _values.Length)
		{
			return;
		}

		decimal n = _values[_hot];
		// Shows the change from the previous value; for [5, 8, 6] with index 2 the change is -2
		// and the total is 6, and the first point's change is its own value.
		decimal s = _hot == 0 ? n : n - _values[_hot - 1];

		_heading.Text = StringTable.StringAt318() + (_hot + 1);
		_surplus.Text = CurrencyFormat.Format(s);
		_surplus.Foreground = BrushForValue(s);
		_total.Text = CurrencyFormat.Format(n);
		_total.Foreground = BrushForValue(n);

		// Placement takes explicit offsets: centred above the marker in the chart's own coordinates, clamped to
		// the chart and the window, and dropped below the chart when the window's top edge is too close.
		double x = Math.Max(0, Math.Min(ActualWidth - popupWidth, X(_hot) - popupWidth / 2));
		// Just above the chart. When the chart's top is, say, 40 pixels below the window's top,
		// 40-66 is less than 4, so the popup moves below the chart.
		double y = -popupHeight;
		if (Window.GetWindow(this) is { IsVisible: true } owner)
		{
			Point o = TransformToAncestor(owner).Transform(new(0, 0));
			double max = owner.ActualWidth - popupWidth - popupGap;
			// Keeps the popup's left edge between 4 and the window's width minus 132, in window
			// coordinates; this clamp overrides the chart clamp above.
			x = Math.Max(popupGap - o.X, Math.Min(max - o.X, x));
			if (o.Y - popupHeight < popupGap)
			{
				y = ActualHeight + 6;
			}
		}

		_pop.HorizontalOffset = x;
		_pop.VerticalOffset = y;
		_pop.IsOpen = true;
	}
}
