using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using App.Strings;
using Input;
using TelraRo.App.Overlay;
using TelraRo.Core.Engine;
using TelraRo.Core.Licensing;
using TelraRo.Core.Setup;
using Application = System.Windows.Application;

namespace TelraRo.App;

public partial class App : Application
{
    internal const string InstanceLockName = "TelraRo.SingleInstance";

    Mutex? _single;
    bool _afterUpdate;
    bool _fromLogo;
    (double Left, double Top, double Width, double Height)? _logoAt;
    License? _license;

    bool _prompting;

    bool _mainReady;

    bool _lockedOut;

    System.Windows.Threading.DispatcherTimer? _planCheck;

    DateTime _planCheckedAt;

    bool _launchUpdateAsked;

    SplashWindow? _earlySplash;

    async Task Entry()
    {
        if (_fromLogo)
            ShowLogoSplash();

        UpdateCoordinator.StartUpdatePolling(() => Settings.Load().AutoUpdate, StoredPass);
        await Start();
    }

    internal License License => _license!;

    internal string? StartUserId { get; private set; }

    async Task Start()
    {
        var installed = typeof(App).Assembly.GetName().Version?.ToString() ?? StringTable.StringAt167();
        _license = new License(SupabaseConfig.CreateSource(), appVersion: installed);
        UpdateCoordinator.SetPassProvider(Token);
        await _license.RefreshInBackgroundAsync();
        StartUserId = _license.Record()?.SessionId;
        var askSignIn = await NeedsConsentUiAsync(_license);
        var screens = new LaunchScreenHost(this, _license, askSignIn);
        if (await new Licensing.LaunchGate(screens).StartAsync())
            _license.StartPolling(PollRecovered);
    }

    static async Task<bool> NeedsConsentUiAsync(License license)
    {
        if (!license.HasStoredLicense)
            return false;

        try
        {
            var state = await license.NeedsConsentAsync().WaitAsync(TimeSpan.FromSeconds(8));
            return state ?? false;
        }
        catch (Exception ex)
        {
            Logger.WriteLog(StringTable.StringAt411() + ex.GetType().Name);
            return false;
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Sign-in and the splash run before the main window exists; ShowMain switches to
        // main-window-close once it does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
        DispatcherUnhandledException += OnDispatcherUnhandled;
        TaskScheduler.UnobservedTaskException += OnTaskException;
        AddKeyedResources();

        // Without administrator rights the app starts an elevated copy of itself, or quits when the user gives up.
        if (!ElevationCheck.TryRelaunchAsAdmin())
        {
            Shutdown();
            return;
        }

        _single = new Mutex(true, InstanceLockName, out var first);
        if (!first)
        {
            // A second start asks the running one to raise its window, then quits.
            InstanceGuard.TrySignalExisting();
            _single.Dispose();
            _single = null;
            Shutdown();
            return;
        }

        InstanceGuard.ListenForActivation(QueueRaiseMainWindow);
        // An update restarts the app with StringAt502; the launch update at the logo adds the
        // splash bounds, so the new process opens on the logo where the old one left it.
        _fromLogo = e.Args.FirstOrDefault() == StringTable.StringAt502();
        if (_fromLogo && e.Args.Skip(1).Select(ParseBound).ToArray() is [{ } left, { } top, { } width, { } height])
            _logoAt = (left, top, width, height);
        _ = Entry();
    }

    static double? ParseBound(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// The controls look some resources up under string table keys, which App.xaml cannot name;
    /// each points at its named resource there.
    /// </summary>
    void AddKeyedResources()
    {
        foreach (var (key, name) in new[]
                 {
                     (StringTable.StringAt109(), "OptionRadio"), (StringTable.StringAt314(), "NumberFont"),
                     (StringTable.StringAt149(), "Accent"), (StringTable.StringAt135(), "Positive"),
                     (StringTable.StringAt15(), "Ending"), (StringTable.StringAt134(), "Negative"),
                     (StringTable.StringAt136(), "Muted"), (StringTable.StringAt236(), "AppForeground"),
                     (StringTable.StringAt316(), "Surface2"), (StringTable.StringAt24(), "Border"),
                     (StringTable.StringAt317(), "Accent"),
                 })
            Resources[key] = Resources[name];
    }

    void QueueRaiseMainWindow()
    {
        Dispatcher.BeginInvoke(RaiseMainWindow);
    }

    void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            (MainWindow as MainWindow)?.StopCatchingBlocking();
        }
        catch
        {
        }
    }

    internal static void RestoreIfMinimized(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            ShowWindow(new WindowInteropHelper(window).Handle, 9);
    }

    string? StoredPass() => _license?.Record()?.Pass;

    string? Token() => _license?.AccessToken();

    void PollRecovered()
    {
        Dispatcher.BeginInvoke(RecoverAccess);
    }
}
