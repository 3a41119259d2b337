/*
 * Shows a borderless splash that plays a frame clip over a GlowRenderer backdrop and fades the
 * logo in near the clip's end. It then holds on the logo while the AtLogo callback runs, and
 * finally fades itself out and closes. Loaded fades the window in and runs the actions queued by
 * AfterEntered. PlayOver starts playback once the main window has rendered, and playback then
 * advances on each CompositionTarget.Rendering tick. Clicks and keys skip ahead, either to the
 * logo hold when MayHold allows it or straight to a short fade-out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using App.Strings;
using Input;
using TelraRo.App.Overlay;
using TelraRo.Core.Setup;

namespace TelraRo.App;

public partial class SplashWindow : Window
{
	/// <summary>
	/// Supplies the frames, frame rate, frame count and glow sample grid; it is disposed when the
	/// logo replaces the clip, and again on close.
	/// </summary>
	private readonly SplashLoader _frames = new SplashLoader();

	private readonly List<Action> _afterEntered = new List<Action>();

	/// <summary>
	/// Seconds before the clip's end at which the logo fade-in starts and ends; a 3 s clip fades
	/// the logo in from 2.15 s to 2.85 s.
	/// </summary>
	private const double LogoFrom = 0.85;

	private const double LogoTo = 0.15;

	private GlowRenderer _glow;

	private TimeSpan? _t0;

	/// <summary>
	/// Clip length in seconds, or -1 when frames weren't ready and only the logo fades in.
	/// </summary>
	private double _length;

	private bool _jumped;

	private bool _entered;

	private bool _playing;

	private bool _started;

	private bool _closing;

	private bool _skipping;

	private bool _atLogo;

	/// <summary>
	/// True while the AtLogo callback runs; Skip ignores input then.
	/// </summary>
	private bool _holding;

	internal Grid Root;

	internal Canvas Stage;

	internal Image GlowLayer;

	internal Border HookBox;

	internal Image HookFrame;

	internal Image Logo;

	internal Grid StatusSlot;

	/// <summary>
	/// Upper bound on the hold; the splash moves on after it even if the callback's task is still
	/// running.
	/// </summary>
	private static readonly TimeSpan MaxHold = TimeSpan.FromSeconds(90.0);

	private static readonly TimeSpan MaxFrameWait = TimeSpan.FromSeconds(1.0);

	private static readonly TimeSpan StillLogoMin = TimeSpan.FromSeconds(0.8);

	private static readonly TimeSpan StillLogoDissolve = TimeSpan.FromMilliseconds(600.0);

	private readonly Stopwatch _onScreen = new Stopwatch();

	private FramePacer _pacer;

	public bool FadeIn { get; set; } = true;


	public Func<Panel, Task> AtLogo { get; set; }

	public Func<bool> MayHold { get; set; }

	public SplashWindow()
	{
		this.InitializeComponent();
		Root.Clip = new RectangleGeometry(new Rect(0.0, 0.0, base.Width, base.Height), 8.0, 8.0);
		base.MouseDown += delegate
		{
			this.Skip();
		};
		base.KeyDown += delegate
		{
			this.Skip();
		};
		base.Loaded += delegate
		{
			this.Enter();
		};
		// Closes the splash if playback hasn't started 15 s after the splash first rendered.
		DispatcherTimer dismissTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(15.0)
		};
		dismissTimer.Tick += delegate
		{
			dismissTimer.Stop();
			if (!_started)
			{
				Dismiss();
			}
		};
		base.ContentRendered += delegate
		{
			dismissTimer.Start();
			_onScreen.Start();
		};
		base.Closed += delegate
		{
			dismissTimer.Stop();
			StopPlayback();
			_glow = null;
			_frames.Dispose();
		};
	}

	/// <summary>
	/// Takes effect only before playback starts; Enter then skips loading frames, and Play shows
	/// the still logo.
	/// </summary>
	public void JumpToLogo()
	{
		if (!_started)
		{
			_jumped = true;
			ShowLogoOnly();
		}
	}

	/// <summary>
	/// Until entered, the action is queued, and a 0.8 s timer marks entered anyway in case the
	/// fade-in never completes; MarkEntered's guard makes the extra timers harmless.
	/// </summary>
	public void AfterEntered(Action next)
	{
		if (_entered)
		{
			next();
			return;
		}
		_afterEntered.Add(next);
		DispatcherTimer enteredTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(0.8)
		};
		enteredTimer.Tick += delegate
		{
			enteredTimer.Stop();
			MarkEntered();
		};
		enteredTimer.Start();
	}

	public void Dismiss()
	{
		if (_closing)
		{
			return;
		}
		_closing = true;
		try
		{
			StopPlayback();
			Close();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Resizes to the main window about the splash's current centre and moves the main window to
	/// the same spot; a 640-wide splash under an 800-wide main shifts left by 80.
	/// </summary>
	public void PlaceUnder(Window main)
	{
		base.Left += (base.Width - main.Width) / 2.0;
		base.Top += (base.Height - main.Height) / 2.0;
		base.Width = main.Width;
		base.Height = main.Height;
		main.WindowStartupLocation = WindowStartupLocation.Manual;
		main.Left = base.Left;
		main.Top = base.Top;
	}

	/// <summary>
	/// The first of ContentRendered or the 1.5 s timer plays; Play's _started guard ignores the
	/// other.
	/// </summary>
	public void PlayOver(Window main)
	{
		if (PresentationSource.FromVisual(main) != null)
		{
			PlayWhenIdle();
			return;
		}
		main.ContentRendered += delegate
		{
			PlayWhenIdle();
		};
		DispatcherTimer playTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(1.5)
		};
		playTimer.Tick += delegate
		{
			playTimer.Stop();
			PlayWhenIdle();
		};
		playTimer.Start();
	}

	private void Enter()
	{
		if (!_jumped)
		{
			_frames.StartLoading();
		}
		if (_jumped || !FadeIn)
		{
			MarkEntered();
			return;
		}
		DoubleAnimation doubleAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(200.0));
		doubleAnimation.EasingFunction = new QuadraticEase
		{
			EasingMode = EasingMode.EaseOut
		};
		doubleAnimation.Completed += delegate
		{
			MarkEntered();
		};
		Root.BeginAnimation(OpacityProperty, doubleAnimation);
	}

	private void MarkEntered()
	{
		if (_entered)
		{
			return;
		}
		_entered = true;
		Action[] queued = _afterEntered.ToArray();
		_afterEntered.Clear();
		// Each action runs once, and a failure is logged instead of stopping the rest.
		foreach (Action action in queued)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				Logger.WriteLog(StringTable.StringAt326() + ex.Message);
			}
		}
	}

	private void PlayWhenIdle()
	{
		// ApplicationIdle lets pending layout and rendering finish before playback begins.
		base.Dispatcher.BeginInvoke(new Action(Play), DispatcherPriority.ApplicationIdle);
	}

	/// <summary>
	/// Starts playback once: the clip when its first frames are ready within MaxFrameWait, else the
	/// logo alone. A splash that jumped to the logo stays on screen for at least StillLogoMin before it
	/// goes on.
	/// </summary>
	private async void Play()
	{
		if (_started || _closing)
		{
			return;
		}
		_started = true;
		if (_jumped)
		{
			// A jumped splash stays on screen for at least StillLogoMin, counted from its first
			// render.
			TimeSpan rest = StillLogoMin - _onScreen.Elapsed;
			if (rest > TimeSpan.Zero)
			{
				await Task.Delay(rest);
			}
			AtLogoAsync();
			return;
		}
		// If frames load later than MaxFrameWait, the logo-only path plays instead.
		await Task.WhenAny(_frames.LoadCompletion, Task.Delay(MaxFrameWait));
		if (_closing)
		{
			return;
		}
		bool ready = _frames.LoadCompletion.IsCompleted && _frames.LoadCompletion.Result;
		// For example, 90 frames at 30 fps give a 3 s clip.
		_length = ready ? (double)_frames.FrameCount / _frames.FrameRate : -1.0;
		_pacer = new FramePacer(_frames.FrameRate, _frames.FrameCount);
		_t0 = null;
		_playing = true;
		CompositionTarget.Rendering += OnRendering;
	}

	private void OnRendering(object sender, EventArgs e)
	{
		if (!_playing)
		{
			return;
		}
		TimeSpan timeSpan;
		if (e is RenderingEventArgs renderingEventArgs)
		{
			timeSpan = renderingEventArgs.RenderingTime;
		}
		else
		{
			timeSpan = TimeSpan.FromTicks(Environment.TickCount64 * TimeSpan.TicksPerMillisecond);
		}
		_t0 ??= timeSpan;
		double totalSeconds = (timeSpan - _t0.Value).TotalSeconds;
		if (_length < 0.0)
		{
			// Logo-only path: the logo fades in over 0.7 s, and the splash moves on at 0.85 s.
			Logo.Opacity = Smooth(0.0, 0.7, totalSeconds);
			if (totalSeconds < 0.85)
			{
				return;
			}
		}
		else if (totalSeconds < _length)
		{
			ShowAt(totalSeconds, _pacer.FrameAt(totalSeconds));
			return;
		}
		// Reached once the clip or the logo-only fade has run its course.
		StopPlayback();
		ShowLogoOnly();
		AtLogoAsync();
	}

	private void ShowAt(double t, int i)
	{
		HookFrame.Source = _frames.GetFrame(i);
		// The glow is built on the first frame shown, sized to Stage in device pixels, and only
		// when the loader has sample data.
		if (_glow == null && _frames.SampleData.Length != 0)
		{
			_glow = new GlowRenderer(_frames.SampleData, _frames.FrameCount, _frames.GridWidth, _frames.GridHeight, new Size(Stage.Width, Stage.Height), VisualTreeHelper.GetDpi(this));
			GlowLayer.Source = _glow.Bitmap();
		}
		_glow?.SeekFrame(i);
		Logo.Opacity = Smooth(_length - LogoFrom, _length - LogoTo, t);
	}

	private void ShowLogoOnly()
	{
		Logo.Opacity = 1.0;
		HookFrame.Source = null;
		GlowLayer.Source = null;
		_glow = null;
		HookBox.Visibility = Visibility.Collapsed;
		GlowLayer.Visibility = Visibility.Collapsed;
		_frames.Dispose();
	}

	private void StopPlayback()
	{
		_playing = false;
		CompositionTarget.Rendering -= OnRendering;
	}

	private static double Smooth(double a, double b, double t)
	{
		// Smoothstep: 0 up to a, 1 from b, an S-curve between; a = 0, b = 0.7, t = 0.35 gives 0.5.
		double num = Math.Clamp((t - a) / (b - a), 0.0, 1.0);
		return num * num * (3.0 - 2.0 * num);
	}

	/// <summary>
	/// Runs once; it holds while AtLogo works on StatusSlot, up to MaxHold, then fades the window
	/// out and Finish closes it.
	/// </summary>
	private async Task AtLogoAsync()
	{
		if (_atLogo || _closing)
		{
			return;
		}
		_atLogo = true;
		if (AtLogo != null)
		{
			_holding = true;
			try
			{
				// A callback that throws or faults ends the hold just like one that finishes.
				await Task.WhenAny(AtLogo(StatusSlot), Task.Delay(MaxHold));
			}
			catch
			{
			}
			_holding = false;
		}
		if (_closing)
		{
			return;
		}
		DoubleAnimation doubleAnimation;
		if (!_skipping)
		{
			// A normal fade-out takes 600 ms after a jumped start and 450 ms after the clip.
			doubleAnimation = new DoubleAnimation(0.0, _jumped ? StillLogoDissolve : TimeSpan.FromMilliseconds(450.0));
			doubleAnimation.EasingFunction = new SineEase
			{
				EasingMode = EasingMode.EaseInOut
			};
		}
		else
		{
			doubleAnimation = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(180.0));
			doubleAnimation.EasingFunction = new QuadraticEase
			{
				EasingMode = EasingMode.EaseOut
			};
		}
		doubleAnimation.Completed += OnFadeOutCompleted;
		BeginAnimation(OpacityProperty, doubleAnimation);
	}

	private void Skip()
	{
		// Ignored before playback, while closing, during the hold, and after a first skip.
		if (_closing || _skipping || _holding || !_started)
		{
			return;
		}
		_skipping = true;
		// Already at the logo, the skip only shortens the coming fade-out.
		if (_atLogo)
		{
			return;
		}
		StopPlayback();
		// When MayHold returns true, the hold still runs and only the clip is cut short.
		if (MayHold?.Invoke() ?? false)
		{
			ShowLogoOnly();
			AtLogoAsync();
			return;
		}
		// Marks the logo step as taken, so a pending AtLogoAsync call, such as the one after
		// Play's delay, does nothing.
		_atLogo = true;
		DoubleAnimation doubleAnimation = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(180.0));
		doubleAnimation.EasingFunction = new QuadraticEase
		{
			EasingMode = EasingMode.EaseOut
		};
		doubleAnimation.Completed += delegate
		{
			Finish();
		};
		BeginAnimation(OpacityProperty, doubleAnimation);
	}

	private void Finish()
	{
		if (!_closing && _started)
		{
			_closing = true;
			Close();
		}
	}

	private void OnFadeOutCompleted(object sender, EventArgs e)
	{
		Finish();
	}

	/// <summary>
	/// Maps playback time to a frame of the clip, never past its last frame.
	/// </summary>
	private sealed class FramePacer
	{
		private readonly int _rate;

		private readonly int _count;

		public FramePacer(int rate, int count)
		{
			_rate = rate;
			_count = count;
		}

		public int FrameAt(double seconds)
		{
			// For example, 30 fps at 1.5 s gives frame 45; a count of 0 clamps to 0.
			return Math.Clamp((int)(seconds * _rate), 0, Math.Max(_count - 1, 0));
		}
	}

	/// <summary>
	/// Builds the tree in code: the glow under the clip inside Stage, then the logo, then the
	/// bottom StatusSlot that AtLogo receives.
	/// </summary>
	private void InitializeComponent()
	{
		Width = 640.0;
		Height = 360.0;
		WindowStyle = WindowStyle.None;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Root = new Grid
		{
			Background = Brushes.Black
		};
		Stage = new Canvas
		{
			Width = Width,
			Height = Height
		};
		GlowLayer = new Image
		{
			Width = Width,
			Height = Height,
			Stretch = Stretch.Fill
		};
		HookFrame = new Image
		{
			Stretch = Stretch.Uniform
		};
		HookBox = new Border
		{
			Width = Width,
			Height = Height,
			Child = HookFrame
		};
		Stage.Children.Add(GlowLayer);
		Stage.Children.Add(HookBox);
		Logo = new Image
		{
			Stretch = Stretch.Uniform,
			Opacity = 0.0,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		StatusSlot = new Grid
		{
			VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(24.0)
		};
		Root.Children.Add(Stage);
		Root.Children.Add(Logo);
		Root.Children.Add(StatusSlot);
		Content = Root;
	}
}
