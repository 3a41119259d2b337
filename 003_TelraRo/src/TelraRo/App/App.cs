using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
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

        UpdateCoordinator.StartUpdatePolling(() => Settings.Load().AutoUpdate, StatusForName);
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
        if (await new LaunchFlow(screens).RunAsync())
            _license.StartPolling(PollRecovered);
    }

    static async Task<bool> NeedsConsentUiAsync(License license)
    {
        if (!license.HasStoredLicense)
            return false;

        try
        {
            var state = await license.CheckSubscriptionAsync().WaitAsync(TimeSpan.FromSeconds(8));
            return state ?? false;
        }
        catch (Exception ex)
        {
            Logger.Write(StringTable.StringAt411() + ex.GetType().Name);
            return false;
        }
    }

    bool _contentLoaded;

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.33.0")]
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }
        _contentLoaded = true;
        var resourceLocater = new Uri(StringTable.StringAt47(), UriKind.Relative);
        Application.LoadComponent(this, resourceLocater);
    }

    [STAThread]
    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.33.0")]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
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

    string? StatusForName() => _license?.Record()?.Pass;

    string? Token() => _license?.AccessToken();

    void PollRecovered()
    {
        Dispatcher.BeginInvoke(RecoverAccess);
    }

    string? Status() => _license?.Record()?.Pass;
}
