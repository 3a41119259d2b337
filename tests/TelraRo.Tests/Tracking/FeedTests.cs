using System.Collections.Concurrent;
using System.Diagnostics;
using App.Tracking;
using Licensing;
using TelraRo.Core.Model;
using TelraRo.Feed;
using Xunit;
using static Localization.StringTable;
using static TelraRo.Tests.Tracking.HandScript;
using static TelraRo.Tests.TestFiles;

namespace TelraRo.Tests.Tracking;

public class FeedTests
{
    [Fact]
    public void Helper_events_become_hand_histories_with_the_right_winner_pot_and_board()
    {
        string dir = NewDir(), events = Path.Combine(dir, "events.jsonl");
        File.WriteAllLines(events, TwoHands().Lines(1));

        var received = new BlockingCollection<EntityBase>();
        var logs = new ConcurrentQueue<string>();
        var processor = new HandProcessor();
        var rounds = new List<GameRound>();
        // Disposing the feed before the pid check is what ends the helper.
        using (var feed = new PythonEventFeed(() => RepoFile("stubs/event_helper.py"), () => events))
        {
            feed.Start(received.Add, (_, line) => logs.Enqueue(line), _ => { });
            // Each event wait is capped at 30 s; ApplyAction yields a round only when a hand
            // completes.
            while (rounds.Count < 2 && received.TryTake(out var item, 30000))
                if (processor.ApplyAction(item) is { } round) rounds.Add(round);
        }
        Assert.Equal(2, rounds.Count);

        // Disposing the feed ends the helper.
        int pid = int.Parse(logs.First(line => line.Contains("pid")).Split(' ').Last());
        // The helper's pid is the last word of its log line. The poll allows up to 5 s, since the
        // exit is not immediate after disposal.
        var stopwatch = Stopwatch.StartNew();
        while (Process.GetProcesses().Any(p => p.Id == pid) && stopwatch.ElapsedMilliseconds < 5000) Thread.Sleep(50);
        Assert.DoesNotContain(Process.GetProcesses(), p => p.Id == pid);

        string showdown = HandHistoryFormatter.FormatHand(rounds[0]);
        // The first hand has a pot of 6 and nets the hero 3; the second has a pot of 2 and nets
        // -1.
        Assert.Equal(6m, rounds[0].TotalPot);
        Assert.Contains($"{GetString141()}1{GetString112()}Alice{GetString24()}{GetString179()} {GetString180()}{GetString24()}{GetString186()}{string.Join(' ', Cards(AliceCards))}{GetString187()}", showdown);
        Assert.Contains($"{GetString141()}2{GetString112()}Bob{GetString24()}{GetString181()}{GetString24()}{GetString186()}{string.Join(' ', Cards(BobCards))}{GetString189()}", showdown);
        Assert.Contains(GetString178() + string.Join(' ', Cards(TwoHandsBoard)) + GetString159(), showdown);
        Assert.Equal(3m, RoundNetCalculator.ComputeNet(rounds[0]));

        string preflop = HandHistoryFormatter.FormatHand(rounds[1]);
        Assert.Equal(2m, rounds[1].TotalPot);
        Assert.Equal(SeatOutcome.Collected, rounds[1].GetSeat(2).Outcome);
        Assert.Contains($"{GetString141()}2{GetString112()}Bob{GetString24()}{GetString179()} {GetString180()}{GetString24()}{GetString185()}", preflop);
        Assert.Contains($"{GetString163()}{GetString198()}{HandHistoryFormatter.FormatAmount(2m)}{GetString164()}Bob", preflop);
        // A hand that ended preflop prints no board line.
        Assert.DoesNotContain(GetString178(), preflop);
        Assert.Equal(-1m, RoundNetCalculator.ComputeNet(rounds[1]));

        // The hand log keeps each hand in its own file in the session folder.
        var writer = new HandLogWriter(() => Path.Combine(dir, "session"));
        string written = writer.WriteLogEntry(rounds[0], showdown);
        Assert.StartsWith(showdown.TrimEnd('\n'), File.ReadAllText(written));
        // Each hand gets its own file, so the two paths differ.
        Assert.NotEqual(written, writer.WriteLogEntry(rounds[1], preflop));
        string report = writer.WriteReport("hands", "reason", [preflop]);
        // Reports go to a sibling of the session folder, named from it plus a suffix.
        Assert.Equal(Path.Combine(dir, "session" + GetString116()), Path.GetDirectoryName(report));
        string nl = Environment.NewLine;
        // The report file holds the header with the reason, a separator line, then the hand, each
        // followed by a newline.
        Assert.Equal($"{GetString119()}reason{nl}{GetString26()}{nl}{preflop}{nl}", File.ReadAllText(report));
    }
}
