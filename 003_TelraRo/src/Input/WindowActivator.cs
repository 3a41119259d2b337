/*
 * Finds the visible top-level windows of the game processes, picks one by normalized title, and
 * draws a brief animated red glow around it in a separate click-through WPF window.
 * HighlightWindow may first raise the target through ForceForegroundWindow, then waits for usable
 * bounds and calls CreateGlowOverlay. The overlay's load handler follows the target on a 16 ms
 * timer and on WinEvent changes, while a per-frame rendering callback runs the glow sweep and
 * closes the window when it ends. Lookups go through EnumerateProcessWindows, which reuses one
 * enumeration per thread while a BeginScope scope is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Strings;

namespace Input;

/// <summary> Finds game windows and highlights them with an animated glow overlay. </summary>
internal static partial class WindowActivator
{
	private const int OverlayMargin = 12;

	private const double CornerRadius = 8.0;

	private const long RecentTrackWindowMs = 260L;

	/// <summary>
	/// SetWindowPos flags: keep size, keep position, show the window, and don't activate it.
	/// </summary>
	private const uint SwpNoSize = 1u;

	private const uint SwpNoMove = 2u;

	private const uint SwpShowWindow = 64u;

	private const uint SwpNoActivate = 16u;

	/// <summary> Glow overlays currently shown, keyed by the target HWND. </summary>
	private static readonly Dictionary<nint, Window> Overlays = [];
	/// <summary>
	/// Tick count at which each target's overlay was last created, read by IsRecentlyTracked.
	/// </summary>
	private static readonly Dictionary<nint, long> OverlayShownTimes = [];

	/// <summary> Last selected normalized title per process id. </summary>
	private static readonly Dictionary<int, string> PreferredTitles = [];

	/// <summary>
	/// Windows stacked on a target by PositionOverlay, mapped to the layer they were last
	/// positioned with.
	/// </summary>
	private static readonly Dictionary<nint, int> TrackedWindows = [];

	/// <summary>
	/// Owner that PositionOverlay last set on each overlay, so the owner is only rewritten when it
	/// changes.
	/// </summary>
	internal static readonly Dictionary<nint, nint> OwnerWindows = [];

	/// <summary> Window enumeration reused while a scope is open on this thread. </summary>
	[ThreadStatic]
	private static ProcessWindowSet? CachedWindowSet;

	/// <summary> Number of scopes currently open on this thread. </summary>
	[ThreadStatic]
	private static int ScopeDepth;

	[DllImport("user32.dll")]
	internal static extern bool IsIconic(nint hwnd);

	[DllImport("user32.dll")]
	internal static extern bool IsWindow(nint hwnd);

	/// <summary> Brings the window to the front of its Z-order. </summary>
	[DllImport("user32.dll")]
	private static extern bool BringWindowToTop(nint hwnd);

	/// <summary> Returns the calling process ID. </summary>
	[DllImport("kernel32.dll")]
	private static extern uint GetCurrentProcessId();

	/// <summary>
	/// Used with index -20 to read the extended window style.
	/// </summary>
	[DllImport("user32.dll")]
	internal static extern int GetWindowLong(nint hwnd, int index);

	/// <summary>
	/// Index -8 sets the owner window of a top-level window.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
	private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

	[DllImport("user32.dll")]
	internal static extern int SetWindowLong(nint hwnd, int index, int value);

	/// <summary>
	/// Attribute 9 returns the extended frame bounds in screen pixels.
	/// </summary>
	[DllImport("dwmapi.dll")]
	private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out WindowRect value, int size);

	[DllImport("dwmapi.dll")]
	private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

	internal static bool IsTrackedWindow(nint handle)
	{
		return Overlays.ContainsKey(handle);
	}

	internal static bool IsRecentlyTracked(nint handle)
	{
		// True only while an overlay exists for the handle and it was created less than 260 ms
		// ago.
		return Overlays.ContainsKey(handle) && OverlayShownTimes.TryGetValue(handle, out long shownAt) && Environment.TickCount64 - shownAt < RecentTrackWindowMs;
	}

	/// <summary> Closes the previous glow and attaches a fresh one to <paramref name="target"/>. </summary>
	public static string? HighlightWindow(string tableName, nint target, string missingResult)
	{
		// A zero handle means the caller found no window, so its own message is returned
		// unchanged.
		if (target == IntPtr.Zero)
			return missingResult;
		if (Overlays.TryGetValue(target, out Window? existing))
			existing.Close();

		// Activation is needed when the target is minimized, or when it is not foreground and
		// another visible window covers it.
		bool activate = IsIconic(target) || NativeMethods.GetForegroundWindow() != target && IsOccluded(target);
		// Captured before activation, because ForceForegroundWindow may make the window topmost
		// and it must be put back later.
		bool wasTopmost = IsTopmost(target);
		if (activate)
			ForceForegroundWindow(target);
		WindowRect bounds = default;
		// Waits up to 25 × 20 ms (about 0.5 s) for a restored window to report bounds larger than
		// 50 × 50 pixels.
		for (int attempt = 0; attempt < 25; attempt++)
		{
			if (!IsIconic(target) && TryGetWindowBounds(target, out bounds) && bounds.Right - bounds.Left > 50 && bounds.Bottom - bounds.Top > 50)
				break;
			System.Threading.Thread.Sleep(20);
			// A failed attempt resets the bounds, so running out of attempts leaves a zero-width
			// rectangle and the check below reports an error.
			bounds = default;
		}

		if (bounds.Right - bounds.Left <= 50)
			return tableName + StringTable.StringAt333();

		// Any previous overlay was closed above; its Closed handler leaves this new entry alone.
		Overlays[target] = CreateGlowOverlay(bounds, target);
		OverlayShownTimes[target] = Environment.TickCount64;
		if (!activate)
			return null;

		int ticks = 0;
		uint processId = GetCurrentProcessId();
		DispatcherTimer timer = new()
		{
			Interval = TimeSpan.FromMilliseconds(150),
		};
		// Runs four times at 150 ms. On the first two ticks, if focus went back to this process,
		// the target is forced to the foreground again; after about 600 ms topmost is cleared if
		// the window was not topmost before.
		timer.Tick += (_, _) =>
		{
			if (!IsWindow(target))
			{
				timer.Stop();
				return;
			}

			NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out uint foregroundProcessId);
			if (foregroundProcessId == processId && NativeMethods.GetForegroundWindow() != target && ticks < 2)
				ForceForegroundWindow(target);
			ticks++;
			if (ticks >= 4)
			{
				if (!wasTopmost)
					ClearTopmost(target);
				timer.Stop();
			}
		};
		timer.Start();
		return null;
	}

	/// <summary> Walks the windows above <paramref name="handle"/> in Z-order. Returns <see langword="true"/> as soon as a visible one materially overlaps. </summary>
	private static bool IsOccluded(nint handle)
	{
		if (!TryGetWindowBounds(handle, out WindowRect bounds))
			return true;

		// GetWindow with 3 returns the next window higher in Z-order, so the loop visits only
		// windows that can cover the target.
		for (nint other = NativeMethods.GetWindow(handle, 3u); other != IntPtr.Zero; other = NativeMethods.GetWindow(other, 3u))
		{
			if (!NativeMethods.IsWindowVisible(other) || IsIconic(other) || IsCloaked(other))
				continue;

			if (!TryGetWindowBounds(other, out WindowRect otherBounds))
				continue;
			// Counts as occlusion only when the overlap is more than 20 pixels in both directions.
			// For example, a window that shares just a 10-pixel strip does not count.
			if (Math.Min(otherBounds.Right, bounds.Right) - Math.Max(otherBounds.Left, bounds.Left) > 20 && Math.Min(otherBounds.Bottom, bounds.Bottom) - Math.Max(otherBounds.Top, bounds.Top) > 20)
				return true;
		}

		return false;
	}

	/// <summary> Restores a minimized window and brings <paramref name="handle"/> to the foreground. </summary>
	internal static void ForceForegroundWindow(nint handle)
	{
		// Unminimize first if needed.
		if (IsIconic(handle))
			NativeMethods.ShowWindow(handle, 9);

		// Windows allows SetForegroundWindow more readily when this thread shares input with the
		// thread owning the current foreground window, so the two are attached briefly.
		uint foregroundThread = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out uint _);
		uint currentThread = NativeMethods.GetCurrentThreadId();
		// No attach is done when there is no foreground window or it already belongs to this
		// thread.
		bool attached = foregroundThread != 0 && foregroundThread != currentThread && NativeMethods.AttachThreadInput(currentThread, foregroundThread, true);
		BringWindowToTop(handle);
		NativeMethods.SetForegroundWindow(handle);
		if (attached)
			NativeMethods.AttachThreadInput(currentThread, foregroundThread, false);

		// If activation was refused, making the window topmost (-1) and then clearing it still
		// lifts it to the top of the normal windows.
		if (NativeMethods.GetForegroundWindow() != handle && !IsTopmost(handle))
		{
			NativeMethods.SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpShowWindow);
			ClearTopmost(handle);
		}
	}

	/// <summary> Moves <paramref name="handle"/> back out of the topmost band. </summary>
	private static void ClearTopmost(nint handle)
	{
		// Up to five attempts with -2 (not topmost), sleeping 10 ms between tries while the style
		// still shows topmost.
		for (int attempt = 0; attempt < 5 && IsTopmost(handle); attempt++)
		{
			NativeMethods.SetWindowPos(handle, new IntPtr(-2), 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpShowWindow);
			if (IsTopmost(handle))
				System.Threading.Thread.Sleep(10);
		}
	}

	internal static (List<nint> Windows, string? Error) FindWindowHandles(string title, int processId = 0)
	{
		List<nint> empty = [];

		(List<(nint, string)> windows, bool found) = EnumerateProcessWindows(processId);
		if (!found)
			return (empty, StringTable.StringAt334());

		string search = NormalizeTitle(title);
		if (search.Length > 0)
		{
			// Substring match on normalized titles, ordered by handle value so repeated calls
			// return the same order.
			List<nint> matches = [.. windows.Where(w => NormalizeTitle(w.Item2).Contains(search)).Select(w => w.Item1).OrderBy(h => h.ToInt64())];
			if (matches.Count > 0)
				return (matches, null);
		}

		// The error names the searched title and either says there are no windows or lists the
		// titles that were found.
		if (windows.Count == 0)
			return (empty, title + StringTable.StringAt337());
		return (empty, title + StringTable.StringAt335() + string.Join(StringTable.StringAt336(), windows.Select(w => StringTable.StringAt517() + w.Item2 + StringTable.StringAt517())));
	}

	/// <summary> Lists the visible windows owned by <paramref name="processId"/>, or by any game process when it is 0, and whether such a process runs. </summary>
	private static (List<(nint hwnd, string title)> Windows, bool Success) EnumerateProcessWindows(int processId)
	{
		// Outside a scope each call enumerates anew; inside one, the first enumeration is cached
		// for the rest of the scope on this thread.
		ProcessWindowSet set = CachedWindowSet ?? CollectProcessWindows();
		if (CachedWindowSet is null && ScopeDepth > 0)
			CachedWindowSet = set;
		// Process id 0 accepts any game process.
		bool found = processId == 0 ? set.ProcessIds.Count > 0 : set.ProcessIds.Contains((uint)processId);
		List<(nint, string)> windows = [];
		if (found)
			foreach ((nint handle, string title, uint owner) in set.Entries)
				if (processId == 0 || owner == (uint)processId)
					windows.Add((handle, title));

		return (windows, found);
	}

	/// <summary> Collects the game processes and their visible, sufficiently large top-level windows. </summary>
	private static ProcessWindowSet CollectProcessWindows()
	{
		HashSet<uint> processIds = [];
		// Each Process object is disposed once its id has been read.
		foreach (Process process in Process.GetProcessesByName(StringTable.StringAt61()))
		{
			processIds.Add((uint)process.Id);
			process.Dispose();
		}

		List<(nint, string, uint)> windows = [];
		if (processIds.Count == 0)
			return new ProcessWindowSet(processIds, windows);

		NativeMethods.EnumWindows((window, _) =>
		{
			if (!NativeMethods.IsWindowVisible(window))
				return true;
			NativeMethods.GetWindowThreadProcessId(window, out uint owner);
			if (!processIds.Contains(owner))
				return true;
			// Minimized windows are kept whatever their size; others must be larger than 200 × 150
			// pixels.
			if (IsIconic(window) || TryGetWindowBounds(window, out WindowRect bounds) && bounds.Right - bounds.Left > 200 && bounds.Bottom - bounds.Top > 150)
				windows.Add((window, NativeMethods.GetWindowTitle(window), owner));
			return true;
		}, IntPtr.Zero);
		return new ProcessWindowSet(processIds, windows);
	}

	/// <summary> Opens a scope in which this thread reuses one window enumeration until the scope is disposed. </summary>
	internal static IDisposable BeginScope()
	{
		// Scopes nest; only disposing the outermost one drops the cached enumeration.
		ScopeDepth++;
		return new WindowSetScope();
	}

	internal static void ClearTitleCache()
	{
		PreferredTitles.Clear();
	}

	/// <summary> Finds the best window of a process, skipping titles that contain any excluded keyword and preferring the remembered title. </summary>
	internal static (nint window, string? error) FindBestWindow(int processId, IEnumerable<string> excludedKeywords, string label)
	{
		if (processId == 0)
			return (IntPtr.Zero, label + StringTable.StringAt338());

		(List<(nint, string)> windows, bool found) = EnumerateProcessWindows(processId);
		if (!found)
			return (IntPtr.Zero, label + StringTable.StringAt339());

		// Keywords that normalize to empty are dropped, since an empty string is contained in
		// every title.
		List<string> keywords = excludedKeywords.Select(NormalizeTitle).Where(k => k.Length > 0).ToList();
		List<nint> handles = [.. windows.Where(w => !keywords.Any(k => NormalizeTitle(w.Item2).Contains(k))).Select(w => w.Item1).OrderBy(h => h.ToInt64())];
		if (handles.Count == 0)
			return (IntPtr.Zero, label + StringTable.StringAt340());

		List<(nint, string)> candidates = [.. windows.Where(w => handles.Contains(w.Item1))];
		// With one candidate its title is remembered; with several and nothing remembered yet, a
		// specific title from the string table is remembered if present.
		if (candidates.Count == 1)
			PreferredTitles[processId] = NormalizeTitle(candidates[0].Item2);
		else if (!PreferredTitles.ContainsKey(processId) && candidates.Any(w => NormalizeTitle(w.Item2) == StringTable.StringAt341()))
			PreferredTitles[processId] = StringTable.StringAt341();

		// The lowest-handle window with the remembered title wins, otherwise the lowest-handle
		// candidate. For example, with handles 0x200 and 0x100 and no match, 0x100 is returned.
		if (PreferredTitles.TryGetValue(processId, out string? preferred) && preferred.Length > 0)
		{
			List<nint> preferredHandles = [.. candidates.Where(w => NormalizeTitle(w.Item2) == preferred).Select(w => w.Item1).OrderBy(h => h.ToInt64())];
			if (preferredHandles.Count > 0)
				return (preferredHandles[0], null);
		}

		return (handles[0], null);
	}

	/// <summary> Single choke point for title normalization. Lowercase letters and digits only. </summary>
	internal static string NormalizeTitle(string title)
	{
		// For example, "Table #3 - Hold'em" becomes "table3holdem".
		return new string([.. title.Where(char.IsLetterOrDigit)]).ToLowerInvariant();
	}

	/// <summary> Creates the transparent, click-through window that shows the animated glow around <paramref name="targetHandle"/>. </summary>
	private static Window CreateGlowOverlay(WindowRect targetRect, nint targetHandle)
	{
		// Laps per second divisor of the glow; BuildOverlay replaces it on the first build.
		double speed = 1.7;
		bool ready = false;
		double period = 0.0;
		double offset = 0.0;
		Stopwatch clock = Stopwatch.StartNew();
		List<(LinearGradientBrush Brush, double Start, double Length)> runs = [];
		Canvas canvas = new()
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			IsHitTestVisible = false,
		};
		Grid root = new();
		root.Children.Add(canvas);
		// Created off-screen and fully transparent so nothing flashes before OnLoaded positions
		// it.
		Window overlay = new()
		{
			WindowStyle = WindowStyle.None,
			AllowsTransparency = true,
			Background = Brushes.Transparent,
			ShowInTaskbar = false,
			ShowActivated = false,
			ResizeMode = ResizeMode.NoResize,
			Opacity = 0.0,
			Content = root,
			Left = -32000,
			Top = -32000,
			Width = 100,
			Height = 100,
		};

		overlay.Loaded += OnLoaded;
		overlay.Closed += (_, _) =>
		{
			// Removes the entry only if it still points to this overlay, so an older overlay
			// closing does not drop a newer one for the same target.
			if (Overlays.TryGetValue(targetHandle, out Window? current) && current == overlay)
				Overlays.Remove(targetHandle);
		};
		overlay.Show();
		return overlay;

		// Maps elapsed seconds to progress in laps: an ease-in over 0.35 s, a blend over the next
		// 0.35 s, then constant speed. The pieces join at 0.28/speed and 0.735/speed. With speed
		// 1.7 the overlay reaches 1.54 and closes after about 2.58 s.
		double ComputeEase(double seconds)
		{
			double scale = 1.0 / speed;
			double t;
			if (seconds < 0.35)
			{
				t = seconds / 0.35;
				return 1.6 * scale * 0.35 * (t * t * t - t * t * t * t / 2.0);
			}

			if (seconds < 0.7)
			{
				t = (seconds - 0.35) / 0.35;
				return scale * 0.35 * (0.8 + 1.6 * t - 0.6 * (t * t * t - t * t * t * t / 2.0));
			}

			return scale * (0.735 + seconds - 0.7);
		}

		double ComputeIntensity(double position)
		{
			// Distance behind the moving head along the path, wrapped into [0, period) even when
			// the difference is negative.
			double distance = ((offset - position) % period + period) % period;
			// Full brightness for the first 8.33 % of a lap behind the head, a linear fade over
			// the next 83 %, then dark for the rest.
			double head = 0.0833 * period;
			if (distance <= head)
				return 1.0;
			if (distance <= head + 0.83 * period)
				return 1.0 - (distance - head) / (0.83 * period);
			return 0.0;
		}

		void UpdateGradients(double progress)
		{
			if (!ready)
				return;

			offset = progress * period % period;
			// The break points of ComputeIntensity. Between them intensity is linear along the
			// path, so stops at these points reproduce it exactly in a linear gradient.
			double[] edges = [0.0, 0.0833 * period, 0.9133 * period];
			List<(double, double)> stops = new(10);
			foreach ((LinearGradientBrush brush, double start, double length) in runs)
			{
				stops.Clear();
				stops.Add((0.0, ComputeIntensity(start + 1e-06)));
				foreach (double edge in edges)
				{
					// Also tries one period later, so a break point that wrapped around the path's
					// start still lands in this run.
					for (int wrap = 0; wrap <= 1; wrap++)
					{
						double position = offset - edge + wrap * period;
						if (position <= start + 1e-06 || position >= start + length - 1e-06)
							continue;
						// Two stops at the same offset, just before and after the break, keep the
						// sharp edge at the head.
						stops.Add(((position - start) / length, ComputeIntensity(position - 1e-06)));
						stops.Add(((position - start) / length, ComputeIntensity(position + 1e-06)));
					}
				}

				stops.Add((1.0, ComputeIntensity(start + length - 1e-06)));
				brush.GradientStops.Clear();
				foreach ((double at, double intensity) in stops.OrderBy(s => s.Item1))
					brush.GradientStops.Add(new GradientStop(Color.FromArgb((byte)Math.Round(intensity * 255.0), 255, 20, 20), at));
			}
		}

		void BuildOverlay(WindowRect rect, Window window)
		{
			DpiScale dpi = VisualTreeHelper.GetDpi(window);
			// The rectangle already carries the 12-pixel margin on each side, so 24 is subtracted
			// to get the target's size, which is then converted to device-independent units.
			double width = (rect.Right - rect.Left - 24) / dpi.DpiScaleX;
			double height = (rect.Bottom - rect.Top - 24) / dpi.DpiScaleY;
			if (width < 40.0 || height < 40.0)
				return;

			// Length of the rounded-rectangle path: 2(w + h) for the straight sides, minus 8 radii
			// (64), plus four quarter arcs of radius 8 totaling 16π ≈ 50.27. This equals the sum
			// of the nine run lengths.
			period = 2.0 * (width + height) - 64.0 + 50.26548245743669;

			if (!ready)
				speed = period / Math.Clamp(period / 1.7, 800.0, 2200.0);

			// Stroke is 0.7 % of the shorter side, kept between 3 and 5 units.
			double strokeWidth = Math.Clamp(Math.Min(width, height) * 0.007, 3.0, 5.0);
			canvas.Width = width + 24.0;
			canvas.Height = height + 24.0;
			canvas.Children.Clear();
			runs.Clear();

			double left = 12.0;
			double top = 12.0;
			double right = 12.0 + width;
			double bottom = 12.0 + height;
			double middle = 12.0 + width / 2.0;
			double radius = CornerRadius;
			double arcLength = Math.PI * radius / 2.0;
			double runOffset = 0.0;

			// Clockwise from the top center, one run per edge and corner.
			AddLine(new Point(middle, top), new Point(right - radius, top));
			AddArc(new Point(right - radius, top), new Point(right, top + radius));
			AddLine(new Point(right, top + radius), new Point(right, bottom - radius));
			AddArc(new Point(right, bottom - radius), new Point(right - radius, bottom));
			AddLine(new Point(right - radius, bottom), new Point(left + radius, bottom));
			AddArc(new Point(left + radius, bottom), new Point(left, bottom - radius));
			AddLine(new Point(left, bottom - radius), new Point(left, top + radius));
			AddArc(new Point(left, top + radius), new Point(left + radius, top));
			AddLine(new Point(left + radius, top), new Point(middle, top));
			ready = true;

			UpdateGradients(ComputeEase(clock.Elapsed.TotalSeconds));

			void AddSegment(Point start, Point end, Func<Point, Geometry> createGeometry, double length)
			{
				LinearGradientBrush brush = new()
				{
					MappingMode = BrushMappingMode.Absolute,
					StartPoint = start,
					EndPoint = end,
				};
				canvas.Children.Add(new Path()
				{
					Data = createGeometry(start),
					Stroke = brush,
					StrokeThickness = strokeWidth,
					IsHitTestVisible = false,
				});
				// Each run records where it starts along the path and how long it is, which
				// UpdateGradients uses to map path positions to the brush's 0–1 offsets.
				runs.Add((brush, runOffset, length));
				runOffset += length;
			}

			// Lines are axis-aligned, so the Manhattan distance equals their length.
			void AddLine(Point start, Point end) => AddSegment(start, end, point => new LineGeometry(point, end), Math.Abs(end.X - start.X) + Math.Abs(end.Y - start.Y));

			void AddArc(Point start, Point end) => AddSegment(start, end, point => new PathGeometry([new PathFigure(point,
					[
						new ArcSegment(end, new Size(radius, radius), 0.0, false, SweepDirection.Clockwise, true),
					], false)]), arcLength);
		}

		void OnLoaded(object sender, RoutedEventArgs e)
		{
			nint handle = new WindowInteropHelper(overlay).Handle;
			// Adds WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE: clicks pass through,
			// it stays out of Alt+Tab, and it never takes focus.
			SetWindowLong(handle, -20, GetWindowLong(handle, -20) | 0x00000020 | 0x00000080 | 0x08000000);
			WindowRect lastBounds = targetRect;
			PositionOverlay(handle, ExpandRect(lastBounds), targetHandle, true, 0);
			BuildOverlay(ExpandRect(lastBounds), overlay);

			DispatcherTimer timer = new(DispatcherPriority.Render)
			{
				Interval = TimeSpan.FromMilliseconds(16),
			};
			Action refresh = () => { };
			timer.Tick += (_, _) =>
			{
				if (!IsWindow(targetHandle) || IsIconic(targetHandle))
				{
					overlay.Close();
					return;
				}

				// Moved means the bounds changed at all; resized means width or height changed,
				// which requires rebuilding the path geometry.
				bool moved = TryGetWindowBounds(targetHandle, out WindowRect current) && !current.Equals(lastBounds);
				bool resized = moved && (current.Right - current.Left != lastBounds.Right - lastBounds.Left || current.Bottom - current.Top != lastBounds.Bottom - lastBounds.Top);
				if (moved)
					lastBounds = current;

				PositionOverlay(handle, ExpandRect(lastBounds), targetHandle, moved, 0);
				if (resized)
					BuildOverlay(ExpandRect(lastBounds), overlay);
			};
			timer.Start();

			// Raised by the shared WinEvent hooks; it only restacks above the target, without
			// moving it, while the target is alive and not minimized.
			refresh = () =>
			{
				if (IsWindow(targetHandle) && !IsIconic(targetHandle))
					PositionOverlay(handle, ExpandRect(lastBounds), targetHandle, false, 0);
			};
			WinEventHooks.Install();
			WinEventHooks.AddChangeHandler(refresh);

			overlay.DpiChanged += (_, _) =>
			{
				// Resetting the last bounds makes the next tick see a change, so the overlay is
				// repositioned and rebuilt for the new DPI.
				lastBounds = default;
			};
			overlay.Closed += (_, _) =>
			{
				timer.Stop();
				WinEventHooks.RemoveChangeHandler(refresh);
			};

			root.Opacity = 0.0;
			// The window becomes visible while its content stays transparent; OnRendering fades
			// the content in.
			overlay.Opacity = 1.0;
			CompositionTarget.Rendering += OnRendering;
			overlay.Closed += (_, _) =>
			{
				CompositionTarget.Rendering -= OnRendering;
			};
		}

		void OnRendering(object? sender, EventArgs e)
		{
			double progress = ComputeEase(clock.Elapsed.TotalSeconds);
			if (progress >= 1.54)
			{
				overlay.Close();
				return;
			}

			UpdateGradients(progress);
			// Fades in over the first 0.04 laps, holds until 0.985, then fades out over 0.485
			// laps, reaching zero at 1.47, before the close at 1.54.
			root.Opacity = progress < 0.04 ? progress / 0.04 : progress < 0.985 ? 1.0 : Math.Max(0.0, 1.0 - (progress - 0.985) / 0.485);
		}
	}

	/// <summary> Places <paramref name="overlay"/> on <paramref name="rect"/> and stacks it directly above <paramref name="target"/>, on top of the tracked windows already riding on it. A positive <paramref name="layer"/> also makes the target the overlay's owner, so Windows keeps it above the table and hides it with it. </summary>
	internal static void PositionOverlay(nint overlay, WindowRect rect, nint target, bool changed, int layer)
	{
		if (overlay == IntPtr.Zero || target == IntPtr.Zero)
			return;
		// The layer is recorded on every call so CollectTrackedChain treats this window as part of
		// the target's stack.
		TrackedWindows[overlay] = layer;
		if (layer > 0 && (!OwnerWindows.TryGetValue(overlay, out nint owner) || owner != target))
		{
			// Index -8 sets the owner of a top-level window, which makes the target its owner.
			SetWindowLongPtr(overlay, -8, target);
			OwnerWindows[overlay] = target;
		}

		// The overlay goes just below the first foreign window above the table's chain; with none
		// above, it goes to the top of the Z-order.
		CollectTrackedChain(target, out nint above);
		// An unchanged rectangle only restacks, without moving or sizing.
		uint flags = SwpNoActivate | (changed ? 0u : SwpNoMove | SwpNoSize);
		NativeMethods.SetWindowPos(overlay, above, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, flags);
	}

	/// <summary> Grows the rectangle by the overlay margin on every side. </summary>
	private static WindowRect ExpandRect(WindowRect rect)
	{
		return new WindowRect { Left = rect.Left - OverlayMargin, Top = rect.Top - OverlayMargin, Right = rect.Right + OverlayMargin, Bottom = rect.Bottom + OverlayMargin };
	}

	/// <summary> Collects the tracked windows directly above <paramref name="handle"/> in Z-order and returns the first untracked one in <paramref name="above"/>. </summary>
	private static List<nint> CollectTrackedChain(nint handle, out nint above)
	{
		List<nint> chain = [];
		nint current = NativeMethods.GetWindow(handle, 3u);
		// Walks up at most 32 windows and stops at the first one not tracked. A tracked handle
		// that no longer exists is forgotten and ends the walk.
		while (current != IntPtr.Zero && chain.Count < 32 && TrackedWindows.ContainsKey(current))
		{
			if (!IsWindow(current))
			{
				TrackedWindows.Remove(current);
				break;
			}

			chain.Add(current);
			current = NativeMethods.GetWindow(current, 3u);
		}

		above = current;
		return chain;
	}

	/// <summary> Forgets <paramref name="owner"/> as the owner of <paramref name="window"/> and detaches every tracked window it owns. </summary>
	internal static void CloseOwnedWindows(nint window, nint owner)
	{
		if (OwnerWindows.TryGetValue(window, out nint recorded) && recorded == owner)
			OwnerWindows.Remove(window);
		// Iterates over a copy of the keys. GetWindow with 4 returns the owner, and each window
		// owned by the given owner has its owner cleared.
		foreach (nint tracked in TrackedWindows.Keys.ToList())
		{
			if (IsWindow(tracked) && NativeMethods.GetWindow(tracked, 4u) == owner)
				SetWindowLongPtr(tracked, -8, IntPtr.Zero);
		}
	}

	/// <summary> Tests whether a HWND is one of the tracked windows. </summary>
	internal static bool IsSiblingTracked(nint handle)
	{
		return TrackedWindows.ContainsKey(handle);
	}

	internal static nint GetForegroundWindowHandle()
	{
		return NativeMethods.GetForegroundWindow();
	}

	/// <summary> Tests whether <paramref name="handle"/> is DWM-cloaked. </summary>
	internal static bool IsCloaked(nint handle)
	{
		// Only a successful DWM call that reports a nonzero cloak value counts; cloaked windows
		// are not drawn even when marked visible.
		return DwmGetWindowAttribute(handle, 14, out int cloaked, 4) == 0 && cloaked != 0;
	}

	internal static bool IsTopmost(nint handle)
	{
		// Bit 8 of the extended style is WS_EX_TOPMOST.
		return (GetWindowLong(handle, -20) & 8) != 0;
	}

	/// <summary> Reads the extended frame bounds, falling back to the plain window rectangle. </summary>
	internal static bool TryGetWindowBounds(nint handle, out WindowRect bounds)
	{
		// The extended frame bounds leave out the invisible resize border; if DWM fails, the plain
		// window rectangle is used.
		if (DwmGetWindowAttribute(handle, 9, out bounds, Marshal.SizeOf<WindowRect>()) == 0)
			return true;
		return NativeMethods.GetWindowRect(handle, out bounds);
	}

	/// <summary>
	/// Snapshot of one enumeration: the game process ids and their qualifying windows with title
	/// and owning process.
	/// </summary>
	private sealed record ProcessWindowSet(HashSet<uint> ProcessIds, List<(nint Handle, string Title, uint ProcessId)> Entries);

	private sealed class WindowSetScope : IDisposable
	{
		private bool disposed;

		public void Dispose()
		{
			// Repeated Dispose calls are ignored, so a scope decrements the depth only once.
			if (disposed)
				return;
			disposed = true;
			if (--ScopeDepth <= 0)
			{
				ScopeDepth = 0;
				CachedWindowSet = null;
			}
		}
	}

	/// <summary>
	/// Field order matches the Win32 RECT so it can be marshaled directly; value equality lets the
	/// tracking timer detect movement.
	/// </summary>
	internal struct WindowRect : IEquatable<WindowRect>
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public readonly bool Equals(WindowRect other)
		{
			return Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
		}

		public override readonly bool Equals(object? obj)
		{
			return obj is WindowRect other && Equals(other);
		}

		public override readonly int GetHashCode()
		{
			return HashCode.Combine(Left, Top, Right, Bottom);
		}
	}
}
