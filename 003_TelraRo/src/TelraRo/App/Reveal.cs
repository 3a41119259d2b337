using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelraRo.App;

/// <summary>Fades and slides an element in each time it becomes visible.
/// The change handler only registers once the flag is set, and removes
/// itself first so an element never holds a second copy of the handler.</summary>
public static class Reveal
{
    private static readonly Duration Dur = TimeSpan.FromMilliseconds(180);

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(Reveal),
            new PropertyMetadata(false, OnChanged));

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject d, bool v) => d.SetValue(EnabledProperty, v);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // Removing before adding means toggling Enabled on more than once never attaches the
        // handler twice.
        fe.IsVisibleChanged -= OnVisibleChanged;
        if ((bool)e.NewValue) fe.IsVisibleChanged += OnVisibleChanged;
    }

    private static void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the transition to visible animates. Hiding happens at once.
        if (e.NewValue is not true || sender is not FrameworkElement fe) return;
        // A frozen or non-translate RenderTransform is replaced, discarding whatever transform was
        // there.
        if (fe.RenderTransform is not TranslateTransform { IsFrozen: false } slide)
            fe.RenderTransform = slide = new();
        fe.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, Dur));
        slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-6, 0, Dur)
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}
