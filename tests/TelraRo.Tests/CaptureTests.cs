using System.Collections.Concurrent;
using App.Tracking;
using Licensing;
using Localization;
using Stubs;
using TelraRo.Core.Licensing;
using Models;
using TelraRo.App.Overlay;
using TelraRo.Core.Model;
using TelraRo.Tests.Tracking;
using static TelraRo.Tests.Tracking.HandScript;
using static TelraRo.Tests.TestFiles;
using Xunit;

namespace TelraRo.Tests;

/// <summary>
/// Drives capture end to end: a helper script replays a recorded events file, and finished hands
/// are written to the output folder.
/// </summary>
public class CaptureTests
{
    [Fact]
    public void The_helpers_hands_become_one_file_each_in_the_output_folder_with_the_tables_tally_and_profit()
    {
        string dir = NewDir(), output = Path.Combine(dir, "hands"), events = Path.Combine(dir, "events.jsonl");
        File.WriteAllLines(events, TwoHands().Lines(1));
        var written = new BlockingCollection<string>();
        using var capture = new TableCapture(() => RepoFile("stubs/event_helper.py"), () => events, () => output, () => false, () => false);
        capture.HandWritten += (_, path) => written.Add(path);
        capture.Start();
        Assert.True(capture.Running);
        // Each wait is capped at 30 s, so a helper that writes nothing ends the loop rather than
        // hanging the test. The index asserts below then fail.
        var files = new List<string>();
        while (files.Count < 2 && written.TryTake(out var path, 30000)) files.Add(path);
        // Stop comes before the asserts, so the helper is ended even when fewer than two files
        // arrived.
        capture.Stop();
        Assert.False(capture.Running);

        Assert.Equal(2, Directory.GetFiles(output).Length);
        // File names carry the hand ids, in the order the helper replays them.
        Assert.Contains("123456789012", Path.GetFileName(files[0]));
        Assert.Contains("123456789013", Path.GetFileName(files[1]));
        Assert.Contains("Alice", File.ReadAllText(files[0]));
        var table = Assert.Single(capture.Tables);
        Assert.Equal("Main table", table.Name);
        Assert.Equal(2, table.Hands);
        Assert.Equal(0, table.Errors);
        // The showdown hand nets 3 and the preflop hand nets -1 (see FeedTests), which gives 2
        // over two events.
        Assert.Equal(2m, capture.Profit.GetTotal());
        Assert.Equal(2, capture.Profit.GetEventCount());
    }

    [Fact]
    public async Task Behind_a_refused_licence_the_capture_waits_for_the_helpers_secrets()
    {
        string dir = NewDir(), events = Path.Combine(dir, "events.jsonl");
        File.WriteAllLines(events, TwoHands().Lines(1));
        using var server = new LicenseServer();
        server.AddAccount("player@example.com", "password1");
        using var license = new LicenseClient(server.Config, "1.0.0", new LicenseStore(Path.Combine(dir, "license.json")));
        await license.ActivateLicenseAsync("player@example.com", "password1");
        var logged = new BlockingCollection<string>();
        // The last delegate supplies the helper's secrets. With the licence refused it has none to
        // give.
        using var capture = new TableCapture(() => RepoFile("stubs/event_helper.py"), () => events, () => Path.Combine(dir, "hands"),
            () => false, () => false, license.FetchLicenseKeysAsync);
        capture.Log += (_, text) => logged.Add(text);
        capture.Start();

        // The first log line must be the waiting message, and no hand folder may exist yet.
        Assert.True(logged.TryTake(out var first, 30000));
        Assert.Contains(StringTable.GetString1033(), first);
        Assert.False(Directory.Exists(Path.Combine(dir, "hands")));
    }

    [Fact]
    public void A_stray_event_counts_as_an_error_and_the_tables_next_hands_are_still_written()
    {
        string output = Path.Combine(NewDir(), "hands");
        // Helper and events delegates return null because events are fed through Handle directly.
        using var capture = new TableCapture(() => null, () => null, () => output, () => false, () => false);
        var failed = new List<string>();
        capture.HandFailed += (_, why) => failed.Add(why);
        var parser = new HandParser("t1", _ => { });
        var events = TwoHands().Run(parser).Concat(parser.Finish()).ToList();

        // Reusing the first event's table id charges this error to the same table.
        capture.Handle(new ActionEvent(events[0].Id, 1, ActionType.Call, 1m)); // no hand is open
        foreach (var ev in events) capture.Handle(ev);

        Assert.Single(failed);
        var table = Assert.Single(capture.Tables);
        // Two hands written and one error: the stray event failed only itself.
        Assert.Equal((2, 1), (table.Hands, table.Errors));
        Assert.Equal(2, Directory.GetFiles(output).Length);
        // Forget drops the table's tally entirely.
        capture.Forget(table.Key());
        Assert.Empty(capture.Tables);
    }
}
