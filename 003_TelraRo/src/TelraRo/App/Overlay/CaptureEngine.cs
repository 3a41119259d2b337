using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using App.Strings;
using App.Tracking;
using Models;
using Input;
using TelraRo.Core.Engine;
using TelraRo.Core.Tables;
using TelraRo.Feed;

namespace TelraRo.App.Overlay;

/// <summary>
/// The capture engine behind the main window: runs a <see cref="TableCapture"/>, finds each
/// table's window, opens the table's HUD badges and outline watcher, and raises the turn alert.
/// Everything with a window happens on the dispatcher it was made on.
/// </summary>
internal sealed class CaptureEngine : IAsyncDisposable
{
    private readonly Settings settings;
    private readonly Action<LogEntry> log;
    private readonly Func<OutlineManager?> outline;
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly TableCapture capture;
    private readonly DispatcherTimer scan;
    private readonly Dictionary<string, Hud> huds = [];
    private readonly Dictionary<string, (DateTime Since, int Hands)> missingSince = [];
    private Stopwatch? matchClock;

    public CaptureEngine(Settings settings, Action<LogEntry> log, Func<OutlineManager?> outline, PersistentCounter? usage)
    {
        this.settings = settings;
        this.log = log;
        this.outline = outline;
        capture = new TableCapture(() => settings.PythonPath, ScriptPath, () => settings.OutputDirectory,
            () => settings.RecordBigOmahaAsPlo4, () => settings.WriteEvCashoutLines,
            ((App)System.Windows.Application.Current).License.FetchLicenseKeysAsync);
        capture.Log += (level, text) => Say(level, text);
        capture.HandWritten += (table, path) =>
        {
            usage?.RecordHit();
            Say(LogLevel.Trace, table.Name + ": " + Path.GetFileName(path));
        };
        capture.HandFailed += (table, why) =>
        {
            usage?.RecordMiss();
            Say(LogLevel.Important, table.Name + ": " + why);
        };
        capture.Snapshot += (table, snapshot) => dispatcher.BeginInvoke(() =>
        {
            if (huds.TryGetValue(table.Key(), out Hud? hud)) hud.Show(snapshot);
        });
        capture.Turn += (table, turn) => dispatcher.BeginInvoke(() => TurnAlert(table, turn));
        // A manual capture ends with the game client; an auto-catch run waits for it to come back.
        capture.FeedChanged += state =>
        {
            if (state == FeedState.Detached && !AutoCatch) dispatcher.BeginInvoke(StopAsync);
        };
        scan = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        scan.Tick += (_, _) => Scan();
    }

    /// <summary>True from a start until the next stop.</summary>
    public bool IsRunning => capture.Running;

    /// <summary>
    /// An auto-catch run waits for the game client and outlives it; a manual capture checks that the
    /// client runs and stops when the client goes.
    /// </summary>
    public bool AutoCatch { get; set; } = true;

    public IReadOnlyList<EngineTable> Tables => capture.Tables;

    public ThroughputMeter Profit => capture.Profit;

    public string? LobbyName(int lobby) => capture.LobbyName(lobby);

    /// <summary>Runs from the moment a run began looking for tables; null while stopped.</summary>
    public Stopwatch? MatchClock() => matchClock;

    public IEnumerable<OverlayBase> OwnedOverlays() => huds.Values.SelectMany(h => h.Overlays());

    // The feed script ships in the hook folder beside the program.
    private static string ScriptPath() =>
        Path.Combine(AppContext.BaseDirectory, Localization.StringTable.GetString62(), Localization.StringTable.GetString63());

    /// <summary>Starts an auto-catch run.</summary>
    public void Start()
    {
        AutoCatch = true;
        Begin();
    }

    /// <summary>
    /// Checks that a working event helper and the game client are there, then starts a run.
    /// Returns what stood in the way, or null once the run has started.
    /// </summary>
    public async Task<string?> CaptureNowAsync(IProgress<string> progress)
    {
        var clock = Stopwatch.StartNew();
        progress.Report("Looking for the event helper…");
        if (PythonEventFeed.FindWorkingHelper(settings.PythonPath) is null)
            return "No working event helper was found. Open the setup checks in the settings.";
        progress.Report("Looking for the game client…");
        // An empty title matches no table, so the answer only says whether the client runs.
        (_, string? error) = WindowActivator.FindWindowHandles("");
        if (error == StringTable.StringAt334())
            return error;
        progress.Report("Starting capture…");
        await dispatcher.InvokeAsync(() => Begin(clock));
        return null;
    }

    private void Begin(Stopwatch? clock = null)
    {
        if (capture.Running) return;
        matchClock = clock ?? Stopwatch.StartNew();
        capture.Start();
        scan.Start();
        Say(LogLevel.Information, AutoCatch ? "Waiting for tables." : "Capture started.");
    }

    public async Task StopAsync()
    {
        if (!capture.Running) return;
        scan.Stop();
        CloseOverlays();
        // Stopping waits for the helper process to end, so it runs off the UI thread.
        await Task.Run(capture.Stop);
        // A HUD switch while the helper was ending may have reopened some.
        CloseOverlays();
        matchClock = null;
        missingSince.Clear();
        HandleRegistry.ClearRegistry();
        Say(LogLevel.Information, "Capture stopped.");
    }

    public async ValueTask DisposeAsync()
    {
        // Off the UI thread (a shutdown that blocks it) only the feed is stopped: the badges were
        // closed before, and the windows end with the process.
        if (dispatcher.CheckAccess()) await StopAsync();
        capture.Dispose();
    }

    /// <summary>Closes every badge and outline watcher; the next scan opens what is still wanted.</summary>
    public void CloseOverlays()
    {
        foreach (Hud hud in huds.Values) hud.Dispose();
        huds.Clear();
    }

    /// <summary>Opens and closes the badges after the HUD switches changed; a stopped engine shows none.</summary>
    public void ShowHuds()
    {
        var tables = IsRunning ? Tables : [];
        foreach (var key in huds.Keys.Where(k => tables.All(t => t.Key() != k || !t.Live)).ToList())
        {
            huds[key].Dispose();
            huds.Remove(key);
        }
        foreach (EngineTable table in tables.Where(t => t.Live))
        {
            if (!huds.TryGetValue(table.Key(), out Hud? hud))
                huds[table.Key()] = hud = new Hud(this, table);
            hud.Sync();
        }
    }

    // Once a second: which tables have a window, and what they show.
    private void Scan()
    {
        var tables = Tables;
        using (WindowActivator.BeginScope())
        {
            foreach (EngineTable table in tables)
            {
                (nint handle, string? error) = HandleRegistry.FindTableWindow(table, tables);
                table.Live = handle != IntPtr.Zero;
                table.Status = table.Live ? "Live" : error ?? "No window";
                // A table with no window and no new hand for a minute has closed; the list lets it go.
                if (table.Live || (missingSince.TryGetValue(table.Key(), out var missing) && missing.Hands != table.Hands))
                    missingSince.Remove(table.Key());
                else if (!missingSince.TryAdd(table.Key(), (DateTime.UtcNow, table.Hands)) && DateTime.UtcNow - missing.Since > TimeSpan.FromMinutes(1))
                {
                    missingSince.Remove(table.Key());
                    capture.Forget(table.Key());
                }
            }
        }
        ShowHuds();
    }

    private void TurnAlert(EngineTable table, bool turn)
    {
        if (!turn || !settings.TurnAlertEnabled) return;
        (nint handle, _) = HandleRegistry.FindTableWindow(table, Tables);
        if (handle == IntPtr.Zero) return;
        if (settings.TurnAlertToFront) WindowActivator.ForceForegroundWindow(handle);
        if (WindowActivator.HighlightWindow(table.Name, handle, table.Name) is string failed) Say(LogLevel.Trace, failed);
    }

    private void Say(LogLevel level, string text) => log(new LogEntry(DateTime.Now, level, text));

    // One table's badges and outline watcher.
    private sealed class Hud(CaptureEngine engine, EngineTable table) : IDisposable
    {
        private OddsOverlay? potOdds;
        private OddsOverlay? spr;
        private RollItemView? roll;
        private ForegroundWatcher? watcher;
        private HandSnapshot? last;

        public IEnumerable<OverlayBase> Overlays() => new OverlayBase?[] { potOdds, spr, roll }.OfType<OverlayBase>();

        public void Sync()
        {
            Settings settings = engine.settings;
            Func<IEnumerable<EngineTable>> tables = () => engine.Tables;
            Toggle(ref potOdds, settings.EffectiveOn(StringTable.StringAt129(), table.Name), () => new OddsOverlay(table, settings, tables, ResultKind.Success));
            Toggle(ref spr, settings.EffectiveOn(StringTable.StringAt130(), table.Name), () => new OddsOverlay(table, settings, tables, ResultKind.Failure));
            Toggle(ref roll, settings.EffectiveOn(StringTable.StringAt128(), table.Name), () => new RollItemView(table, settings, tables));
            potOdds?.Show(last);
            spr?.Show(last);
            if (watcher is null && engine.outline() is OutlineManager outlines)
                watcher = new ForegroundWatcher(table, tables, () => settings.OutlineEnabled, outlines);
        }

        public void Show(HandSnapshot? snapshot)
        {
            last = snapshot;
            potOdds?.Show(snapshot);
            spr?.Show(snapshot);
        }

        private static void Toggle<T>(ref T? overlay, bool on, Func<T> open) where T : OverlayBase
        {
            if (on && overlay is null) overlay = open();
            else if (!on && overlay is not null)
            {
                overlay.Dispose();
                overlay = null;
            }
        }

        public void Dispose()
        {
            potOdds?.Dispose();
            spr?.Dispose();
            roll?.Dispose();
            watcher?.Dispose();
            potOdds = spr = null;
            roll = null;
            watcher = null;
        }
    }
}
