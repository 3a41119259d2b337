/*
 * Keeps a borderless, transparent WPF window on top of a table's game window, placed at a
 * fractional position inside that window and scaled to its width. Once the window loads, its
 * native handle becomes a non-activating tool window and OnTick is queued on a scheduler shared by
 * all overlays. Each refresh runs UpdatePosition, which finds the target through HandleRegistry,
 * hides the overlay while the target is missing or minimized, and otherwise rescales, places and
 * fades it in. Window and display change hooks reposition it between refreshes, and right-dragging
 * changes the fractions held by the abstract HorizontalPosition and VerticalPosition. Dispose
 * unhooks, cancels the queued refresh and fades out before closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using App.Strings;
using TelraRo.App.Overlay;

namespace Input;

internal abstract class OverlayBase : IDisposable
{
        /// <summary>
        /// Target width in device-independent units at which the overlay's scale equals the clamped
        /// Scale; a wider target enlarges it proportionally.
        /// </summary>
        const double ReferenceWidth = 1000.0;

        const int GWL_EXSTYLE = -20;

        const int WS_EX_TOOLWINDOW = 0x00000080;

        const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Shared by every overlay instance; each one enqueues and cancels only its own
        /// refreshAction.
        /// </summary>
        static readonly ActionScheduler scheduler = new ActionScheduler(TimeSpan.FromMilliseconds(33));

        /// <summary>
        /// Held as one delegate instance so the object enqueued in OnLoaded is the same one
        /// cancelled in Dispose.
        /// </summary>
        readonly Action refreshAction;

        protected readonly EngineTable Target;

        readonly Func<IEnumerable<EngineTable>> tablesProvider;

        protected readonly Window OverlayWindow;

        protected readonly Border Frame;

        protected readonly TextBlock TitleText;

        protected abstract double Scale { get; }

        /// <summary>
        /// Fraction from 0 to 1 of the free width placed left of the overlay; UpdatePosition clamps
        /// it and right-drags write it.
        /// </summary>
        protected abstract double HorizontalPosition { get; set; }

        protected abstract double VerticalPosition { get; set; }

        protected abstract void OnDragCompleted();

        private nint overlayHandle;

        private nint targetHandle;

        /// <summary>
        /// Counts UpdatePosition calls to skip before the next lookup while the target is gone; it
        /// starts at 0, so the first lookup is immediate.
        /// </summary>
        private int retryCountdown;

        /// <summary>
        /// Tracks whether the overlay is meant to be shown; it turns false as soon as a fade-out
        /// starts, not when the fade ends.
        /// </summary>
        private bool isVisible;

        private bool isDragging;

        private bool isDisposed;

        /// <summary>
        /// Starts at -1 so the first measured width always differs and the first resize-only update
        /// still applies a scale.
        /// </summary>
        private int lastTargetWidth = -1;

        private WindowActivator.WindowRect lastBounds;

        private NativeMethods.NativePoint dragStart;

        private double dragStartHorizontal;

        private double dragStartVertical;

        protected abstract void ApplyScale(double scale);

        static readonly DoubleAnimation FadeInAnimation = Freeze(new DoubleAnimation(1, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        });

        protected static readonly SolidColorBrush normalBrush = CreateFrozenBrush(StringTable.StringAt342());

        private static readonly SolidColorBrush hoverBrush = CreateFrozenBrush(StringTable.StringAt343());

        protected static readonly SolidColorBrush borderBrush = CreateFrozenBrush(StringTable.StringAt344());

        protected static readonly SolidColorBrush textBrush = CreateFrozenBrush(StringTable.StringAt345());

        protected static readonly SolidColorBrush accentBrush = CreateFrozenBrush(StringTable.StringAt346());

        private static readonly FontFamily fontFamily = new FontFamily(StringTable.StringAt347());

        protected OverlayBase(EngineTable target, Func<IEnumerable<EngineTable>> tables, string toolTip)
        {
            Target = target;
            tablesProvider = tables;
            TitleText = new TextBlock
            {
                Foreground = textBrush, FontWeight = FontWeights.SemiBold, FontFamily = fontFamily, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.None
            };
            TextOptions.SetTextRenderingMode(TitleText, TextRenderingMode.Grayscale);
            TextOptions.SetTextHintingMode(TitleText, TextHintingMode.Fixed);
            Frame = new Border
            {
                Background = normalBrush, BorderBrush = borderBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Cursor = IsInteractive ? Cursors.Hand : null, Child = TitleText, ToolTip = toolTip, SnapsToDevicePixels = true, UseLayoutRounding = true
            };
            // Non-interactive overlays get no hand cursor, hover colour or left-click handling,
            // but the right-drag and capture handlers below are wired for every overlay.
            if (IsInteractive) Frame.MouseLeftButtonUp += OnLeftButtonUp;
            if (IsInteractive) Frame.MouseEnter += OnMouseEnter;
            if (IsInteractive)
            {
                Frame.MouseLeave += OnMouseLeave;
            }
            Frame.MouseRightButtonDown += OnRightButtonDown;
            Frame.MouseMove += OnMouseMove;
            Frame.MouseRightButtonUp += OnRightButtonUp;
            Frame.LostMouseCapture += OnLostMouseCapture;
            // Starts far off-screen and fully transparent so nothing flashes before OnLoaded hides
            // it and the first placement fades it in.
            OverlayWindow = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, Content = Frame, Opacity = 0, Left = -32000, Top = -32000, Width = 80, Height = 40
            };
            OverlayWindow.Loaded += OnLoaded;
            OverlayWindow.DpiChanged += OnDpiChanged;
            refreshAction = OnTick;
            WinEventHooks.Install();
            WinEventHooks.AddChangeHandler(OnDisplaysChanged);
            WinEventHooks.AddChangeHandler(OnWindowChanged);
            OverlayWindow.Show();
        }

        /// <summary>True until the overlay is disposed.</summary>
        public bool IsOpen => !isDisposed;

        /// <summary>The name of the table the overlay rides on.</summary>
        public string Label => Target.Name;

        protected virtual void OnActivated()
        {
        }

        protected virtual bool IsInteractive => true;

        private void OnDisplaysChanged()
        {
            try
            {
                if (isVisible) UpdatePosition(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hook callbacks swallow every exception so a failed reposition does not escape into the
        /// hook dispatcher; window changes act only when they concern the tracked target.
        /// </summary>
        private void OnWindowChanged(nint handle)
        {
            try
            {
                if (isVisible && handle == targetHandle) UpdatePosition(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// With onlyIfResized the scale is recomputed only when the target's pixel width changed;
        /// placement and showing still happen on every call that passes the checks.
        /// </summary>
        void UpdatePosition(bool onlyIfResized = false)
        {
            if (isDisposed) return;
            if (overlayHandle == nint.Zero) return;
            if (!WindowActivator.IsWindow(targetHandle))
            {
                targetHandle = nint.Zero;
                // Post-decrement: with the countdown at 30, the next 30 calls only hide and
                // return, and the 31st searches again and resets the countdown to 30.
                if (retryCountdown-- > 0)
                {
                    HideOverlay();
                    return;
                }
                retryCountdown = 30;
                // A found handle leaves the countdown at 30, so if that window later closes, 30
                // calls pass before a new search.
                targetHandle = HandleRegistry.FindTableWindow(Target, tablesProvider()).Handle;
                if (targetHandle == nint.Zero)
                {
                    HideOverlay();
                    return;
                }
            }
            // Minimized targets and unreadable bounds hide the overlay but keep the handle, so it
            // reappears once the window is restored.
            if (WindowActivator.IsIconic(targetHandle) || !WindowActivator.TryGetWindowBounds(targetHandle, out var bounds))
            {
                HideOverlay();
                return;
            }
            // Device pixels per DIP, or 1.0 while the window has no presentation source; the
            // target bounds are in device pixels.
            var dpiScale = PresentationSource.FromVisual(OverlayWindow)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            int width = bounds.Right - bounds.Left;
            if (!onlyIfResized || width != lastTargetWidth)
            {
                lastTargetWidth = width;
                // Example: Scale 1.0 and a 1500 px target at dpiScale 1.5 give 1000 DIPs and a
                // scale of 1.0; Scale 4 is first cut to 3, and 3 on a 2000 DIP target gives 6,
                // clamped to 5.
                ApplyScale(Math.Clamp(Math.Clamp(Scale, 0.3, 3.0) * (width / dpiScale) / ReferenceWidth, 0.3, 5.0));
            }
            int overlayWidth = (int)Math.Round(OverlayWindow.Width * dpiScale);
            int overlayHeight = (int)Math.Round(OverlayWindow.Height * dpiScale);
            // Room left for the overlay inside the target, never negative, so an overlay larger
            // than the target is pinned to its top-left.
            int freeWidth = Math.Max(0, bounds.Right - bounds.Left - overlayWidth);
            int freeHeight = Math.Max(0, bounds.Bottom - bounds.Top - overlayHeight);
            // Example: target 1000 px wide, overlay 200 px, so 800 px free; HorizontalPosition
            // 0.25 puts the overlay's left edge 200 px right of the target's.
            WindowActivator.WindowRect placement = new WindowActivator.WindowRect
            {
                Left = bounds.Left + (int)Math.Round(Math.Clamp(HorizontalPosition, 0d, 1d) * freeWidth), Top = bounds.Top + (int)Math.Round(Math.Clamp(VerticalPosition, 0d, 1d) * freeHeight)
            };
            placement.Right = placement.Left + overlayWidth;
            placement.Bottom = placement.Top + overlayHeight;
            // True on the first show or when the rectangle moved; otherwise PositionOverlay is
            // told the placement is unchanged.
            bool changed = !isVisible || !placement.Equals(lastBounds);
            lastBounds = placement;
            WindowActivator.PositionOverlay(overlayHandle, placement, targetHandle, changed, 1);
            if (!isVisible)
            {
                // Shows the native window without activating it, then animates opacity from its
                // current value to 1.
                NativeMethods.ShowWindow(overlayHandle, 4);
                isVisible = true;
                OverlayWindow.BeginAnimation(UIElement.OpacityProperty, FadeInAnimation);
            }
        }

        private void HideOverlay()
        {
            if (!isVisible)
            {
                return;
            }
            // Cleared before the fade so the next successful UpdatePosition reshows and fades in
            // at once instead of waiting for the fade to end.
            isVisible = false;
            FadeOut(OnFadedOut);
        }

        static DoubleAnimation Freeze(DoubleAnimation animation)
        { animation.Freeze(); return animation; }

        private void FadeOut(Action onCompleted)
        {
            // Built per call rather than frozen because each call attaches its own Completed
            // handler, whose exceptions are swallowed.
            var animation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            animation.Completed += (_, _) => { try { onCompleted(); } catch { } };
            OverlayWindow.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        private void OnRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records the screen cursor and the starting fractions; the drag counts as live only
            // if mouse capture succeeds.
            NativeMethods.GetCursorPos(out dragStart);
            dragStartHorizontal = HorizontalPosition;
            dragStartVertical = VerticalPosition;
            isDragging = Frame.CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!isDragging || !WindowActivator.TryGetWindowBounds(targetHandle, out var bounds))
            {
                return;
            }
            NativeMethods.GetCursorPos(out NativeMethods.NativePoint cursor);
            var dpiScale = PresentationSource.FromVisual(OverlayWindow)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            // Distance the overlay can travel in device pixels; cursor movement divided by it
            // gives the change in fraction. Example: 800 px of travel and an 80 px move right add
            // 0.1.
            double travelX = bounds.Right - bounds.Left - OverlayWindow.Width * dpiScale;
            double travelY = bounds.Bottom - bounds.Top - OverlayWindow.Height * dpiScale;
            // An axis with no room keeps its old fraction, so there is no division by zero or by a
            // negative travel.
            if (travelX > 0)
            {
                HorizontalPosition = Math.Clamp(dragStartHorizontal + (cursor.X - dragStart.X) / travelX, 0.0, 1.0);
            }
            if (travelY > 0)
            {
                VerticalPosition = Math.Clamp(dragStartVertical + (cursor.Y - dragStart.Y) / travelY, 0.0, 1.0);
            }
            // Called without onlyIfResized, so every drag step also recomputes the scale.
            UpdatePosition();
        }

        private void OnRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // If capture was lost before the button came up, LostMouseCapture has already cleared
            // the flag and OnDragCompleted is not called.
            bool wasDragging = isDragging;
            isDragging = false;
            Frame.ReleaseMouseCapture();
            if (wasDragging)
            {
                OnDragCompleted();
            }
        }

        public void Dispose()
        {
            if (isDisposed)
            {
                return;
            }
            // Set first so UpdatePosition, OnLoaded and OnFadedOut do nothing while the closing
            // fade runs.
            isDisposed = true;
            WinEventHooks.RemoveChangeHandler(OnDisplaysChanged);
            WinEventHooks.RemoveChangeHandler(OnWindowChanged);
            scheduler.Cancel(refreshAction);
            if (isVisible)
            {
                // A visible overlay fades out first and closes when the fade completes.
                FadeOut(OverlayWindow.Close);
                return;
            }
            OverlayWindow.Close();
        }

        protected static SolidColorBrush CreateFrozenBrush(string color)
        { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }

        private void OnLeftButtonUp(object sender, MouseButtonEventArgs e) => OnActivated();

        private void OnMouseEnter(object sender, MouseEventArgs e) => Frame.Background = hoverBrush;

        private void OnMouseLeave(object sender, MouseEventArgs e) => Frame.Background = normalBrush;

        private void OnLostMouseCapture(object sender, MouseEventArgs e) => isDragging = false;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The native handle exists only from here on; UpdatePosition returns early until it is
            // set.
            overlayHandle = new WindowInteropHelper(OverlayWindow).Handle;
            // Tool window that never takes focus; stays hidden until it is first positioned.
            WindowActivator.SetWindowLong(overlayHandle, GWL_EXSTYLE, WindowActivator.GetWindowLong(overlayHandle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            NativeMethods.ShowWindow(overlayHandle, 0);
            // Skipped when Dispose ran before loading, so no refresh stays queued after it was
            // cancelled.
            if (!isDisposed)
            {
                scheduler.Enqueue(refreshAction);
            }
        }

        private void OnDpiChanged(object sender, DpiChangedEventArgs e)
        {
            // Clearing the last placement makes the next position count as changed even when the
            // rectangle is the same.
            lastBounds = default;
            try { UpdatePosition(); } catch { }
        }

        private void OnTick() => UpdatePosition();

        private void OnFadedOut()
        {
            // A reshow during the fade sets isVisible again, so the window is hidden only if it is
            // still meant to be hidden and the overlay is not disposed.
            if (!isVisible && !isDisposed)
            {
                NativeMethods.ShowWindow(overlayHandle, 0);
            }
        }
}
