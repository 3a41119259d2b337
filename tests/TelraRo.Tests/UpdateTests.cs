using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing;
using Localization;
using Stubs;
using TelraRo.Core.Licensing;
using TelraRo.Core.Setup;
using Xunit;

namespace TelraRo.Tests;

public class UpdateTests
{
    static string Manifest(ECDsa key, string body, string? kid = null)
    {
        // The signature is the fixed-length r||s form over the UTF-8 body, base64url-encoded.
        string sig = Base64Url.EncodeToString(key.SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        var json = new Dictionary<string, string> { [StringTable.GetString395()] = body, [StringTable.GetString396()] = sig };
        // The key id is written only when given; without it the keyring entry with a null id is
        // used.
        if (kid != null) json[StringTable.GetString259()] = kid;
        return JsonSerializer.Serialize(json);
    }

    [Fact]
    public void The_update_manifest_counts_only_when_signed_by_a_listed_key()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string hash = Convert.ToHexString(SHA256.HashData("package"u8.ToArray())).ToLowerInvariant();
        string body = StringTable.GetString397() + "\n" + StringTable.GetString398() + "2.1.0\n" + "TelraRo-2.1.0-full.nupkg:" + hash + "\n";
        // The keyring is "kid=base64" entries; a named key id picks its key.
        var keys = LicenseKey.ParseList("old=" + Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()) + ", new=" + Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

        UpdateManifest? manifest = UpdateManifest.ParseSignedManifest(Manifest(key, body, "new"), keys);
        Assert.Equal("2.1.0", manifest?.Version);
        // The hash comparison ignores case.
        Assert.True(manifest!.MatchesEntry("TelraRo-2.1.0-full.nupkg", hash.ToUpperInvariant()));
        Assert.False(manifest.MatchesEntry("TelraRo-2.1.0-full.nupkg", new string('0', 64)));

        // Changing the body after signing must make verification fail.
        string tampered = Manifest(key, body, "new").Replace("2.1.0", "9.9.9");
        Assert.Null(UpdateManifest.ParseSignedManifest(tampered, keys));
        Assert.Null(UpdateManifest.ParseSignedManifest(Manifest(key, body, "old"), keys));
        // The signature is valid over this altered body, so the null comes from the entry line
        // whose hash is "abc", not from the key check.
        Assert.Null(UpdateManifest.ParseSignedManifest(Manifest(key, body.Replace(":" + hash, ":abc")), [new LicenseKey(null!, key.ExportSubjectPublicKeyInfo())]));
    }

    [Fact]
    public async Task The_update_client_turns_a_file_name_into_its_link_and_fetches_it()
    {
        using var server = new LicenseServer();
        server.AddFile("releases.win.json", "{\"Assets\":[]}");
        using var http = new HttpClient { BaseAddress = new Uri(server.BaseUrl + "/") };
        var client = new UpdateClient(server.Config, () => null, http, () => "access-token");

        Assert.Equal((true, "{\"Assets\":[]}"), await client.FetchContentAsync("releases.win.json"));
        // Content longer than maxLength comes back as null, the same as a missing file.
        Assert.Equal((true, (string?)null), await client.FetchContentAsync("releases.win.json", maxLength: 4));
        Assert.Equal((true, (string?)null), await client.FetchContentAsync("missing.json"));
        Assert.StartsWith(StringTable.GetString952(), await client.GetDownloadTokenAsync(server.BaseUrl + "/feed/releases.win.json"));
        // A name that leaves the feed folder fails with false, unlike a missing file.
        Assert.Equal((false, (string?)null), await client.FetchContentAsync("../secret"));
        Assert.False(new UpdateClient(server.Config, () => "", http).HasCredentials);
    }
}

public class LaunchTests
{
    sealed class Screens(bool needsSignIn, bool signsIn, Func<Task<MinimumGate>> gate) : ILaunchScreens
    {
        public readonly List<string> Calls = [];
        public bool NeedsSignIn => needsSignIn;
        public async Task<bool> SignInAsync(Func<Task<bool>> mayContinue) { Calls.Add("SignIn:" + await mayContinue()); return signsIn; }
        public Task<MinimumGate> CheckRequiredAsync() => gate();
        public void CloseLeftovers() => Calls.Add("CloseLeftovers");
        public void ShowRequiredUpdate() => Calls.Add("ShowRequiredUpdate");
        public void ShowMain() => Calls.Add("ShowMain");
        public void Quit() => Calls.Add("Quit");
    }

    [Fact]
    public async Task The_launch_gate_signs_in_when_needed_then_applies_the_version_gate()
    {
        var refused = new Screens(true, false, () => Task.FromResult(MinimumGate.Normal));
        Assert.False(await new LaunchGate(refused).StartAsync());
        Assert.Equal(["SignIn:True", "CloseLeftovers", "Quit"], refused.Calls);

        var locked = new Screens(true, true, () => Task.FromResult(MinimumGate.Locked));
        Assert.False(await new LaunchGate(locked).StartAsync());
        // With a locked version gate, the sign-in's continue callback answers false, and the
        // required-update screen comes before quitting.
        Assert.Equal(["SignIn:False", "CloseLeftovers", "ShowRequiredUpdate", "Quit"], locked.Calls);

        // A version check that throws does not block launch: with no sign-in needed, only the main
        // screen is shown.
        var unanswered = new Screens(false, false, () => throw new HttpRequestException());
        Assert.True(await new LaunchGate(unanswered).StartAsync());
        Assert.Equal(["ShowMain"], unanswered.Calls);
    }

    sealed class Source(Task<bool> find, Func<Action<int>, CancellationToken, Task> download) : ILaunchUpdateSource
    {
        public string[]? Applied;
        public Task<bool> FindAsync() => find;
        public Task DownloadAsync(Action<int> onProgress, CancellationToken cancellation) => download(onProgress, cancellation);
        public void ApplyAndRestart(string[] args) => Applied = args;
    }

    [Fact]
    public async Task The_launch_update_keeps_to_its_time_limits()
    {
        // The check never finishes, so the 50 ms limit ends it, and the download is then skipped.
        var slowCheck = new LaunchUpdater(new Source(new TaskCompletionSource<bool>().Task, (_, _) => Task.CompletedTask), TimeSpan.FromMilliseconds(50));
        slowCheck.EnsureCheckStarted();
        Assert.Equal(LaunchUpdateResult.CheckTimedOut, await slowCheck.CheckTask);
        Assert.Equal(LaunchUpdateResult.Skipped, await slowCheck.DownloadAndApplyAsync(_ => { }, []));

        CancellationToken seen = default;
        // The second time limit applies to the download; Task.Delay(-1) waits until its token is
        // cancelled, so the token must be cancelled when time runs out.
        var slowDownload = new LaunchUpdater(new Source(Task.FromResult(true), (_, ct) => { seen = ct; return Task.Delay(-1, ct); }), null, TimeSpan.FromMilliseconds(50));
        slowDownload.EnsureCheckStarted();
        Assert.Equal(LaunchUpdateResult.DownloadTimedOut, await slowDownload.DownloadAndApplyAsync(_ => { }, []));
        Assert.True(seen.IsCancellationRequested);

        var progress = new List<int>();
        // A reported 120 reaches the caller as 100, so progress is capped.
        var source = new Source(Task.FromResult(true), (report, _) => { report(120); return Task.CompletedTask; });
        var updater = new LaunchUpdater(source);
        updater.EnsureCheckStarted();
        bool stopped = false;
        Assert.Equal(LaunchUpdateResult.Restarting, await updater.DownloadAndApplyAsync(progress.Add, ["--restarted"], () => stopped = true));
        Assert.Equal((100, true, "--restarted"), (progress.Single(), stopped, source.Applied!.Single()));
        // A second call after restarting is skipped, so one check leads to at most one apply.
        Assert.Equal(LaunchUpdateResult.Skipped, await updater.DownloadAndApplyAsync(progress.Add, []));
    }
}
