/*
 * Small 20 by 20 grid that shows the result of a setup check as one of three stroked shapes, or a
 * rotating spinner while a check runs. SetChecking clears the stored state, shows the spinner and
 * fades the grid in; SetState stops the spinner and hands the matching shape, brush key and
 * accessible name to ShowShape, which fades the grid in and pops it from 70% size. The _checking
 * and _state fields together let repeated calls with nothing new return early. Brushes are looked
 * up in the current Application's resources, so one must exist.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using App.Strings;
using TelraRo.Core.Setup;

namespace TelraRo.App;

/// <summary>
/// Three shapes for the three answers a check can give, with a spinner for the time it takes
/// to give one.
/// </summary>
public sealed class SetupStatusIcon : System.Windows.Controls.Grid
{
    private readonly System.Windows.Media.Geometry UpToDateShape = Geometry.Parse(StringTable.StringAt228());
    private readonly Geometry AvailableShape = Geometry.Parse(StringTable.StringAt229());
    private readonly Geometry OtherShape = Geometry.Parse(StringTable.StringAt230());

    /// <summary>
    /// Both paths share the grid's one cell; the spinner is collapsed except while a check runs.
    /// </summary>
    private readonly System.Windows.Shapes.Path _shape, _spinner;
    private readonly ScaleTransform _pop = new(1, 1);
    /// <summary>
    /// Rotates around (10, 10), the middle of the 20-unit grid, so the spinner turns in place.
    /// </summary>
    private readonly System.Windows.Media.RotateTransform _spin = new(0, 10, 10);

    private CheckState? _state;
    private bool _checking;

    public SetupStatusIcon()
    {
        Width = Height = 20;
        VerticalAlignment = System.Windows.VerticalAlignment.Center;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        RenderTransformOrigin = new Point(0.5, 0.5); // The check grows from its middle.
        RenderTransform = _pop;
        Opacity = 0; // Hidden until a check starts or a result arrives.

        _shape = new System.Windows.Shapes.Path { StrokeThickness = 2.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.None };
        Children.Add(_shape);

        _spinner = new System.Windows.Shapes.Path { Data = Geometry.Parse(StringTable.StringAt231()), StrokeThickness = 2.2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stretch = Stretch.None, RenderTransform = _spin, Visibility = Visibility.Collapsed };
        Children.Add(_spinner);

        AutomationProperties.SetName(this, StringTable.StringAt232()); Focusable = false;
    }

    /// <summary>Shows the spinner until the next state arrives.</summary>
    public void SetChecking()
    {
        // A second call while spinning returns without restarting the rotation; clearing _state
        // makes the next SetState draw even if the result has not changed.
        if (_checking) return; _checking = true; _state = null;
        _shape.Data = null; _spinner.Stroke = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(StringTable.StringAt149()); _spinner.Visibility = Visibility.Visible;
        AutomationProperties.SetName(this, StringTable.StringAt232());
        // Only a target is given, so the fade starts from whatever opacity the grid has now.
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        _spin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(800)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    private void StopSpinner()
    {
        // Passing null removes the rotation animation so the angle drops back to its base value.
        _spin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null); _spinner.Visibility = Visibility.Collapsed;
    }

    public void SetState(CheckState state)
    {
        // The same state twice in a row with no check between does nothing, but after SetChecking
        // the same state is drawn again because _checking is still true.
        if (!_checking && _state == state) return; StopSpinner(); _checking = false; _state = state;
        switch (state)
        {
            case CheckState.UpToDate: ShowShape(UpToDateShape, StringTable.StringAt135(), StringTable.StringAt233(), 1); break;
            case CheckState.Available: ShowShape(AvailableShape, StringTable.StringAt15(), StringTable.StringAt234(), 1); break;
            // Every state other than UpToDate and Available shares the same shape, brush and name.
            default: ShowShape(OtherShape, StringTable.StringAt134(), StringTable.StringAt235(), 1); break;
        }
    }

    private void ShowShape(System.Windows.Media.Geometry shape, string brush, string name, double opacity)
    {
        _shape.Data = shape; _shape.Stroke = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(brush);
        AutomationProperties.SetName(this, name);
        var ease = new CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        BeginAnimation(OpacityProperty, new DoubleAnimation(opacity, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        var pop = new DoubleAnimation(0.7, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease };
        // One animation drives both axes so the shape grows evenly from the centre origin set in
        // the constructor.
        _pop.BeginAnimation(ScaleTransform.ScaleXProperty, pop); _pop.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
    }
}
