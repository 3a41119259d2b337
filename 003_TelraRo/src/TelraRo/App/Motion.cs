/*
 * Provides WPF animation helpers and attached properties: a brush colour cross-fade, a rolling
 * text swap on TextBlocks, a one-time entrance per data context, an exit that collapses an
 * element's height and bottom margin, and an animated show/hide. TranslateOf gives the animations
 * a mutable TranslateTransform to drive, and Stop clears opacity, translate and height animations
 * so properties fall back to their base values. Completion handlers run after later requests may
 * have arrived. A per-TextBlock generation counter and a requested-state property let them tell
 * whether they are still current before touching the element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelraRo.App;

public static class Motion
{
    /// <summary>
    /// Freezing lets one easing instance be shared by every animation built from it; the same
    /// object is returned.
    /// </summary>
    private static IEasingFunction Frozen(EasingFunctionBase d)
    {
        d.Freeze();
        return d;
    }

    private static readonly IEasingFunction Spring = Frozen(new QuinticEase { EasingMode = EasingMode.EaseOut });
    private static readonly IEasingFunction Settle = Frozen(new CubicEase { EasingMode = EasingMode.EaseIn });

    /// <summary>
    /// Every animation uses the quintic ease-out unless a caller passes another easing.
    /// </summary>
    private static DoubleAnimation Anim(double from, double to, int ms, IEasingFunction? ease = null) =>
        new(from, to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease ?? Spring };

    /// <summary>
    /// Any other transform, a frozen one or none at all is replaced, so an existing rotate or scale
    /// on the element is discarded.
    /// </summary>
    private static TranslateTransform TranslateOf(UIElement d)
    {
        if (d.RenderTransform is TranslateTransform t && !t.IsFrozen) return t;
        d.RenderTransform = t = new();
        return t;
    }

    // Cross-fade a brush into another color in place.
    public static void FadeTo(Brush? current, Color to, Action<Brush> assign)
    {
        // A frozen or non-solid brush can't be animated, so a fresh brush starting at the current
        // colour (or at the target if there is none) is handed back through assign.
        if (current is not SolidColorBrush { IsFrozen: false } b)
            assign(b = new SolidColorBrush(current is SolidColorBrush s ? s.Color : to));
        var a = new ColorAnimation(b.Color, to, TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.Stop
        };
        a.Completed += (_, _) => b.Color = to;
        // The base value is set to the target before the animation starts; with FillBehavior.Stop
        // the brush would otherwise snap back to the old colour when it ends.
        b.Color = to;
        b.BeginAnimation(SolidColorBrush.ColorProperty, a);
    }

    /// <summary>
    /// Passing null to BeginAnimation removes the animation, and the property returns to its base
    /// value.
    /// </summary>
    public static void Stop(UIElement el)
    {
        el.BeginAnimation(UIElement.OpacityProperty, null);
        if (el.RenderTransform is TranslateTransform t && !t.IsFrozen)
        {
            t.BeginAnimation(TranslateTransform.XProperty, null);
            t.BeginAnimation(TranslateTransform.YProperty, null);
            t.X = t.Y = 0;
        }
        if (el is FrameworkElement fe)
            fe.BeginAnimation(FrameworkElement.HeightProperty, null);
    }

    public static readonly DependencyProperty RollTextProperty =
        DependencyProperty.RegisterAttached("RollText", typeof(string), typeof(Motion),
            new PropertyMetadata(null, OnRollText));

    public static string? GetRollText(DependencyObject d) => (string?)d.GetValue(RollTextProperty);
    public static void SetRollText(DependencyObject d, string? v) => d.SetValue(RollTextProperty, v);

    /// <summary>
    /// Incremented on every RollText change; each change's handlers capture their number and act
    /// only if it is still the latest. Example: changes 1 and 2 arrive 100 ms apart, so change 1's
    /// lift completes, sees 2, and returns.
    /// </summary>
    private static readonly DependencyProperty RollTextGen =
        DependencyProperty.RegisterAttached("RollTextGen", typeof(int), typeof(Motion),
            new PropertyMetadata(0));

    private static void OnRollText(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        var gen = (int)tb.GetValue(RollTextGen) + 1;
        tb.SetValue(RollTextGen, gen);
        var to = e.NewValue as string ?? "";
        var from = e.OldValue as string;
        // No old value = a fresh view; a hidden one wouldn't be seen —
        // neither should play.
        if (from == null || from == to || !tb.IsVisible)
        {
            // Stop clears any half-finished roll so the text appears at full opacity with no
            // offset.
            Stop(tb);
            tb.Text = to;
            return;
        }
        var slide = TranslateOf(tb);
        // Starts from the current opacity, so a roll that interrupts another continues from
        // wherever that one had faded to.
        var lift = Anim(tb.Opacity, 0, 150, Settle);
        lift.Completed += (_, _) =>
        {
            // A newer value landed while this one was still fading — drop out so
            // the queued settle doesn't flash a stale number before that lands on top.
            if ((int)tb.GetValue(RollTextGen) != gen) return;
            tb.Text = to;
            var settle = Anim(0, 1, 350);
            // Clears the held end values only if no newer roll has started, which would otherwise
            // cut that one off.
            settle.Completed += (_, _) => { if ((int)tb.GetValue(RollTextGen) == gen) Stop(tb); };
            tb.BeginAnimation(UIElement.OpacityProperty, settle);
            slide.BeginAnimation(TranslateTransform.YProperty, Anim(8, 0, 350));
        };
        tb.BeginAnimation(UIElement.OpacityProperty, lift);
        // Phase one lifts the old text 6 px up while fading it out over 150 ms; phase two brings
        // the new text from 8 px below up to 0 over 350 ms.
        slide.BeginAnimation(TranslateTransform.YProperty, Anim(slide.Y, -6, 150, Settle));
    }

    /// <summary>Play the entrance animation when the element loads, once per
    /// data context for the process lifetime.</summary>
    public static readonly DependencyProperty AppearFromProperty =
        DependencyProperty.RegisterAttached("AppearFrom", typeof(double), typeof(Motion),
            new PropertyMetadata(double.NaN, OnAppearFrom));

    public static double GetAppearFrom(DependencyObject d) => (double)d.GetValue(AppearFromProperty);
    public static void SetAppearFrom(DependencyObject d, double v) => d.SetValue(AppearFromProperty, v);

    private static readonly object AppearMark = new();
    /// <summary>
    /// Weak keys let seen data contexts be collected; an element whose DataContext is already
    /// listed, or is null, gets no entrance.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> Appeared = new();

    private static void OnAppearFrom(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // Removing first keeps at most one Loaded handler; NaN, the default, leaves it detached.
        fe.Loaded -= Appear;
        if (!double.IsNaN((double)e.NewValue)) fe.Loaded += Appear;
    }

    private static void Appear(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: {} dc } fe) return;
        if (Appeared.TryGetValue(dc, out _)) return;
        Appeared.Add(dc, AppearMark);
        var from = GetAppearFrom(fe);
        var fade = Anim(0, 1, 450);
        fade.Completed += (_, _) => Stop(fe);
        fe.BeginAnimation(UIElement.OpacityProperty, fade);
        // A start offset of 0 means fade only, with no translate.
        if (from != 0) TranslateOf(fe).BeginAnimation(TranslateTransform.YProperty, Anim(from, 0, 450));
    }

    /// <summary>Fade and drift out, then collapse — also closing the sliver
    /// its bottom Margin leaves behind.</summary>
    public static bool Leave(FrameworkElement el, Action done)
    {
        // Returns false without calling done when nothing is on screen to animate, so the caller
        // must finish on its own.
        if (!el.IsVisible || el.ActualHeight <= 0) return false;
        el.IsHitTestVisible = false;
        var slide = TranslateOf(el);
        var m = el.Margin;
        // Despite the name, this animates Height from the current ActualHeight down to 0 and
        // drives completion.
        var fade = Anim(el.ActualHeight, 0, 450);
        fade.Completed += (_, _) =>
        {
            Stop(el);
            el.BeginAnimation(FrameworkElement.MarginProperty, null);
            // The margin is restored once its animation is removed, while Stop has already dropped
            // the height animation.
            el.Margin = m;
            done();
        };
        el.BeginAnimation(UIElement.OpacityProperty, Anim(el.Opacity, 0, 400));
        slide.BeginAnimation(TranslateTransform.XProperty, Anim(0, 48, 450));
        el.BeginAnimation(FrameworkElement.MarginProperty,
            new ThicknessAnimation(m, new Thickness(m.Left, m.Top, m.Right, 0), TimeSpan.FromMilliseconds(450))
                { EasingFunction = Spring });
        el.BeginAnimation(FrameworkElement.HeightProperty, fade);
        return true;
    }

    /// <summary>
    /// Null means no show or hide has been requested yet, so the current Visibility stands in for
    /// it.
    /// </summary>
    private static readonly DependencyProperty ShownTargetProperty =
        DependencyProperty.RegisterAttached("ShownTarget", typeof(bool?), typeof(Motion));

    /// <summary>Fade/rise in or fade/settle out, tracking the requested state
    /// on a private attached property rather than on <c>Visibility</c> itself.</summary>
    // A different animation entirely rather than the same rise reversed: the
    // element collapsing out settles faster and smaller, so the eye has
    // somewhere to go instead of watching its own trajectory run backwards.
    public static void SetShown(FrameworkElement el, bool show, double dy = 8, FrameworkElement? drift = null)
    {
        var d = drift ?? el;
        var target = (bool?)el.GetValue(ShownTargetProperty);
        var wasVisible = el.Visibility == Visibility.Visible;

        // Already headed for (or already at) the requested state: just record it.
        if (target == show || (target == null && wasVisible == show))
        {
            el.SetValue(ShownTargetProperty, show);
            return;
        }

        el.SetValue(ShownTargetProperty, show);
        // The element counts as rendered when it is loaded, its parent is visible or not a
        // UIElement, and it sits in a visible window; otherwise the change snaps with no
        // animation.
        var rendered = el.IsLoaded
            && ((el.Parent as UIElement)?.IsVisible ?? true)
            && (Window.GetWindow(el)?.IsVisible ?? false);
        if (show)
        {
            el.Visibility = Visibility.Visible;
            if (!rendered) { Stop(el); Stop(d); return; }
            // A show that interrupts a running hide continues from the current opacity rather than
            // from 0.
            var fade = Anim(wasVisible ? el.Opacity : 0, 1, 320);
            fade.Completed += (_, _) =>
            {
                // A hide requested before this fade ended owns the element now.
                if ((bool?)el.GetValue(ShownTargetProperty) != true) return;
                Stop(el);
                Stop(d);
            };
            el.BeginAnimation(UIElement.OpacityProperty, fade);
            TranslateOf(d).BeginAnimation(TranslateTransform.YProperty, Anim(dy, 0, 320));
        }
        else
        {
            if (!rendered || !wasVisible) { Stop(el); Stop(d); el.Visibility = Visibility.Collapsed; return; }
            var fade = Anim(el.Opacity, 0, 200, Settle);
            fade.Completed += (_, _) =>
            {
                if ((bool?)el.GetValue(ShownTargetProperty) != false) return;
                el.Visibility = Visibility.Collapsed;
                Stop(el);
                Stop(d);
            };
            el.BeginAnimation(UIElement.OpacityProperty, fade);
            // The exit is shorter and smaller: with dy = 8, the drift element moves down 4 px over
            // 200 ms.
            TranslateOf(d).BeginAnimation(TranslateTransform.YProperty, Anim(0, dy / 2, 200, Settle));
        }
    }
}
