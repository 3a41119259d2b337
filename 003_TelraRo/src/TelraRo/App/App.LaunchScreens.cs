/*
 * Adapts the App to ILaunchScreens, so that each launch step LaunchGate asks for becomes a window
 * or an App call. A splash left by the sign-in window is kept in _splash until ShowMain hands it
 * to App.ShowMain or CloseLeftovers dismisses it. Both clear the field, so the splash is used
 * once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using App.Strings;
using Input;
using TelraRo.Core.Licensing;

namespace TelraRo.App;

public partial class App
{
    private sealed class LaunchScreenHost : ILaunchScreens
    {
        readonly App _app;
        readonly License _license;
        readonly bool _askConsent;
        SplashWindow? _splash;

        public LaunchScreenHost(App app, License license, bool askConsent)
        {
            _app = app;
            _license = license;
            _askConsent = askConsent;
        }

        /// <summary>
        /// Sign-in is needed when consent must be asked, even for a Licensed licence, or whenever
        /// the status is not Licensed.
        /// </summary>
        public bool NeedsSignIn => _askConsent || _license.Status != LicenseStatus.Licensed;

        public Task<bool> SignInAsync(Func<Task<bool>> mayContinue)
        {
            _app.DismissEarlySplash();
            var window = new SignInWindow(_license, null)
            {
                HandOffToSplash = true,
                BeforeHandOff = mayContinue,
                AskConsent = _askConsent
            };
            // ShowDialog blocks until the window closes, so the task returned is already complete;
            // a null or false result counts as false.
            var ok = window.ShowDialog() == true;
            // The sign-in window's splash is kept for ShowMain, which reuses it instead of making
            // a new one.
            _splash = window.Splash;
            return Task.FromResult(ok);
        }

        public Task<MinimumGate> CheckRequiredAsync()
        {
            // This also starts the once-only launch update check alongside the minimum-version
            // check.
            _app.BeginLaunchUpdate();
            // A missing assembly version is compared as 0.0.0.
            var installed = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return UpdateCoordinator.EvaluateMinimumGateAsync(StoredPass, installed);
        }

        public void CloseLeftovers()
        {
            _splash?.Dismiss();
            _splash = null;
            _app.DismissEarlySplash();
        }

        public void ShowRequiredUpdate()
        {
            new UpdateDialog(StringTable.StringAt406(), StringTable.StringAt407(), StringTable.StringAt408(),
                StringTable.StringAt409(), progress => UpdateCoordinator.ApplyStagedUpdateAsync(progress))
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                OfferDownloadPage = true
            }.ShowDialog();
        }

        public void ShowMain()
        {
            var splash = _splash;
            _splash = null;
            _app.ShowMain(splash);
        }

        public void Quit()
        {
            _app.Shutdown();
        }

        string? StoredPass() => _license.Record()?.Pass;
    }
}
