using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

#nullable disable

namespace Input
{
    // Self-update via Velopack over the release feed at FeedUrl. A background loop
    // checks shortly after start and then every PollInterval; a found build is
    // downloaded while the app keeps running and applied on exit or on request.
    internal static class UpdateCoordinator
    {
        public static string FeedUrl
        {
            get
            {
                return App.Strings.StringTable.StringAt81();
            }
        }

        private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(15);

        private static UpdateManager manager;
        private static Licensing.UpdateClient client;
        private static UpdateInfo downloadedUpdate;     // downloaded, ready to install
        private static UpdateInfo availableUpdate; // seen, not yet downloaded
        private static CancellationTokenSource pollingCancellation;
        private static volatile bool launchDownloadBusy;   // a launch download is in flight
        private static Func<string> storedPassProvider;
        private static UpdateInfo gateUpdate;   // found by the minimum-gate check

        public static Func<string> GetPassProvider()
        {
            return storedPassProvider;
        }

        public static void SetPassProvider(Func<string> provider)
        {
            storedPassProvider = provider;
        }

        public static bool HasDownloadedUpdate()
        {
            return downloadedUpdate is not null;
        }

        // An update was seen but is not downloaded yet.
        public static bool HasAvailableUpdate()
        {
            return downloadedUpdate is null && availableUpdate is not null;
        }

        // Version of whichever package is waiting (downloaded, else just seen),
        // or null when nothing is waiting at all.
        public static string GetUpdateVersion()
        {
            UpdateInfo update = downloadedUpdate ?? availableUpdate;
            return update is null ? null : update.TargetFullRelease.Version.ToString();
        }

        // One background loop. A check starts after a short delay, then every
        // PollInterval; once a build is downloaded the loop ends.
        public static void StartUpdatePolling(Func<bool> isReady, Func<string> passProvider)
        {
            // Only one polling loop may run; a second call while one exists, or with no usable
            // manager, does nothing.
            if (!EnsureManager(passProvider) || pollingCancellation is not null)
            {
                return;
            }
            pollingCancellation = new CancellationTokenSource();
            // Not awaited on purpose: the loop runs in the background and ends by cancellation, a
            // finished download, or an exception.
            PollAsync(isReady, pollingCancellation.Token);
        }

        // Velopack manager over the release feed.
        private static bool EnsureManager(Func<string> passProvider)
        {
            if (manager is not null) return true;
            // Without a configured feed there is nothing to check.
            if (FeedUrl.Length == 0) return false;
            try
            {
                if (client is null)
                {
                    // The client is built once and kept even when the manager below fails, so a
                    // later call reuses it.
                    client = new Licensing.UpdateClient(SupabaseConfig.CreateSource(), passProvider, null, () => GetPassProvider()?.Invoke());
                }
                var created = new UpdateManager(new SimpleWebSource(FeedUrl.TrimEnd('/') + App.Strings.StringTable.StringAt402(),
                    downloader: new FileDownloader(client)));
                // Outside an installed build, Velopack cannot update, so the manager is not kept
                // and a later call tries again.
                if (!created.IsInstalled)
                {
                    return false;
                }
                manager = created;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static async Task PollAsync(Func<bool> isReady, CancellationToken cancellationToken)
        {
            try
            {
                // A cancellation during any delay throws and lands in the catch below, which logs
                // it and ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
                while (!cancellationToken.IsCancellationRequested && downloadedUpdate is null)
                {
                    // A launch download in flight shares downloadedUpdate; checking at the same
                    // time could start a second download of the same build.
                    bool blocked = !client.HasCredentials || launchDownloadBusy;  // client not ready, or a launch download runs
                    if (!blocked)
                    {
                        // isReady decides per pass whether the found build is downloaded now or
                        // only recorded as available.
                        await CheckAndDownloadAsync(isReady());
                    }
                    // Retry soon while blocked; otherwise wait the normal interval.
                    await Task.Delay(blocked ? TimeSpan.FromMinutes(2) : PollInterval, cancellationToken);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog(App.Strings.StringTable.StringAt525() + e.Message);
            }
        }

        // Looks for a newer build and, if asked to, downloads it. Offline or a
        // broken feed is reported as a step, never as an error.
        private static async Task<StepKind> CheckAndDownloadAsync(bool applyAfterCheck)
        {
            if (manager is null)
            {
                return StepKind.Initial;
            }
            try
            {
                // A package already downloaded waits to be applied; checking again would only
                // repeat the download.
                if (downloadedUpdate is not null)
                {
                    return StepKind.Paused;
                }
                UpdateInfo found = await manager.CheckForUpdatesAsync();
                if (found is null)
                {
                    // Clearing this keeps HasAvailableUpdate from reporting a build the feed no
                    // longer offers.
                    availableUpdate = null;   // feed cleared / no newer build
                    return StepKind.Ready;
                }
                if (!applyAfterCheck)
                {
                    availableUpdate = found;
                    return StepKind.Active;
                }
                await manager.DownloadUpdatesAsync(found);
                // Set only after the download finishes, so a failed download leaves the build
                // counted as available, not downloaded.
                downloadedUpdate = found;
                availableUpdate = null;
                return StepKind.Paused;
            }
            catch
            {
                return StepKind.Done;
            }
        }

        public static Task<StepKind> ResolveUpdate(bool applyAfterCheck)
        {
            return CheckAndDownloadAsync(applyAfterCheck);
        }

        // Download (if not done yet) and apply now. false = offline, denied, or a
        // package that did not install: the caller reports and waits.
        public static async Task<bool> DownloadAndApplyAsync(Action<int> progress = null)
        {
            try
            {
                UpdateInfo update = downloadedUpdate ?? availableUpdate;
                if (manager is null || update is null)
                {
                    return false;
                }
                // A build downloaded earlier is applied as is; only a build that was just seen is
                // fetched first.
                if (downloadedUpdate is null)
                {
                    await manager.DownloadUpdatesAsync(update, progress);
                    downloadedUpdate = update;
                    availableUpdate = null;
                }
                // On success this does not return; the true below is reached only if the process
                // keeps running.
                manager.ApplyUpdatesAndRestart(update.TargetFullRelease, new[] { App.Strings.StringTable.StringAt502() });
                return true;  // process ends with the apply
            }
            catch
            {
                return false;
            }
        }

        // Hands a downloaded package to Velopack, which applies it once the app has exited.
        public static void ApplyUpdatesOnExit()
        {
            try
            {
                if (downloadedUpdate is not null)
                {
                    // Both flags are passed as the call shows; a missing manager makes this a
                    // no-op.
                    manager?.WaitExitThenApplyUpdates(downloadedUpdate.TargetFullRelease, true, false, null);
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog(App.Strings.StringTable.StringAt403() + e.Message);
            }
        }

        public static TelraRo.Core.Setup.ILaunchUpdateSource CreateLaunchUpdateSource(Func<string> passProvider)
        {
            if (!EnsureManager(passProvider) || !client.HasCredentials)
            {
                return null;
            }
            return new LaunchUpdateSource();
        }

        private sealed class LaunchUpdateSource : TelraRo.Core.Setup.ILaunchUpdateSource
        {
            private UpdateInfo foundUpdate;   // found version

            // Looks for a newer version and keeps it for DownloadAsync.
            public async Task<bool> FindAsync()
            {
                // An earlier download is reused, so DownloadAsync skips the network for it.
                if (downloadedUpdate is not null) { foundUpdate = downloadedUpdate; return true; }
                foundUpdate = await manager.CheckForUpdatesAsync();
                return foundUpdate is not null;
            }

            // Downloads the found version unless it is already downloaded; the
            // background loop stays idle meanwhile.
            public async Task DownloadAsync(Action<int> onProgress, CancellationToken cancellation)
            {
                if (foundUpdate is null)
                {
                    // DownloadAsync depends on a successful FindAsync before it.
                    throw new InvalidOperationException(App.Strings.StringTable.StringAt530());
                }
                UpdateInfo update = foundUpdate;
                // While set, the polling loop skips its check and retries every two minutes
                // instead.
                launchDownloadBusy = true;
                try
                {
                    if (downloadedUpdate is null)
                    {
                        await manager.DownloadUpdatesAsync(update, onProgress, cancellation);
                    }
                }
                finally
                {
                    // Cleared in finally so a failed or cancelled download never leaves polling
                    // blocked for good.
                    launchDownloadBusy = false;
                }
                // Reached only when the download did not throw, so a cancelled launch download is
                // not recorded.
                downloadedUpdate = update;
                availableUpdate = null;
                // The caller receives 100 even when nothing was downloaded because the build was
                // already on disk.
                onProgress(100);
            }

            // Hands the found build to the Velopack updater, which applies it once this process has
            // ended and starts the new build with args. The app exits only once the updater is seen
            // running; otherwise this throws and the app keeps going.
            public void ApplyAndRestart(string[] args)
            {
                DateTime started = DateTime.Now;
                manager.WaitExitThenApplyUpdates(foundUpdate.TargetFullRelease, false, true, args);
                using (Process updater = FindUpdaterProcess(started) ?? throw new InvalidOperationException())
                {
                    Environment.Exit(0);
                }
            }

            // The Velopack updater process started at or after the given time, if any.
            private static Process FindUpdaterProcess(DateTime since)
            {
                try
                {
                    string updaterPath = VelopackLocator.Current.UpdateExePath;
                    Process updater = null;  // first matching process
                    foreach (Process process in Process.GetProcessesByName(App.Strings.StringTable.StringAt408()))
                    {
                        bool matches;  // same file as the updater + started after the given time
                        try
                        {
                            // Only the first match is kept; updater is null fails for every later
                            // process, so each of them is disposed.
                            matches = updater is null && process.StartTime >= since
                                && string.Equals(process.MainModule?.FileName, updaterPath,
                                    StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            // StartTime or MainModule can throw for processes the current user
                            // cannot inspect; those are treated as no match.
                            matches = false;
                        }
                        if (matches)
                        {
                            updater = process;
                        }
                        else
                        {
                            process.Dispose();
                        }
                    }
                    return updater;
                }
                catch
                {
                    return null;
                }
            }
        }

        // Evaluates the minimum-version gate against the floor published on the feed.
        // Unreachable or failing ⇒ Normal. A locked result stands only when a build
        // at or above the floor is available; that build is kept for ApplyStagedUpdateAsync.
        public static async Task<TelraRo.Core.Licensing.MinimumGate> EvaluateMinimumGateAsync(Func<string> passProvider, Version installed)
        {
            TelraRo.Core.Licensing.MinimumGate gate = TelraRo.Core.Licensing.MinimumGate.Normal;
            try
            {
                if (!EnsureManager(passProvider) || !client.HasCredentials) return gate;
                // The floor lookup gets eight seconds; a timeout throws and the gate falls back to
                // Normal.
                using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var (fetched, floor) = await client.FetchContentAsync(App.Strings.StringTable.StringAt524(), ct.Token, 4096);
                // Without a fetched floor, minimum stays null and the lock check below is skipped.
                var minimum = fetched ? MinimumVersionPolicy.ParseFloor(floor) : null;
                var rule = MinimumVersionPolicy.LoadMemory(null);
                var now = DateTimeOffset.UtcNow;
                TelraRo.Core.Licensing.MinimumGate result = MinimumVersionPolicy.Evaluate(installed, minimum, fetched, rule, now, out TelraRo.Core.Licensing.MinimumMemory next);
                // A lock that no installable build can lift would leave the user stuck, so it must
                // be backed by a real update.
                if (result == TelraRo.Core.Licensing.MinimumGate.Locked && fetched)
                {
                    var update = await manager.CheckForUpdatesAsync();
                    var offered = update is null ? null : MinimumVersionPolicy.ParseVersion(update.TargetFullRelease.Version.ToString());
                    // The offered build must reach the floor; a missing, unparseable or lower
                    // version downgrades to Normal.
                    if (update is null || offered is null || offered < minimum) return TelraRo.Core.Licensing.MinimumGate.Normal;
                    gateUpdate = update;
                }
                // Stored only when the result differs from what was loaded, which avoids a
                // needless write.
                if (!Equals(next, rule)) MinimumVersionPolicy.SaveMemory(next, null);
                gate = result;
            }
            catch { gate = TelraRo.Core.Licensing.MinimumGate.Normal; }
            return gate;
        }

        // Downloads and applies the build found by the gate check, looking it up
        // first if the gate check has not found one.
        public static async Task<bool> ApplyStagedUpdateAsync(Action<int> progress)
        {
            try
            {
                // Falls back to a fresh check when the gate check did not keep a build, for
                // example after a restart.
                if (gateUpdate is null && manager is not null)
                {
                    gateUpdate = await manager.CheckForUpdatesAsync();
                }
                if (manager is null || gateUpdate is null)
                {
                    return false;
                }
                // Downloaded every time, because gateUpdate is not tracked as downloadedUpdate.
                await manager.DownloadUpdatesAsync(gateUpdate, progress);
                manager.ApplyUpdatesAndRestart(gateUpdate.TargetFullRelease, new[] { App.Strings.StringTable.StringAt502() });
                return true;  // process ends with the apply
            }
            catch
            {
                return false;
            }
        }
    }
}
