using System.IO;
using App.Tracking;
using Licensing;
using Models;
using TelraRo.Core.Engine;
using TelraRo.Core.Tables;
using TelraRo.Feed;

namespace TelraRo.App.Overlay;

/// <summary>
/// The window-free half of the capture engine: runs the event feed, follows each table's hands with
/// a hand processor of its own and writes every finished hand into the output folder. Events arrive
/// on the feed's threads, and so do this class's own events.
/// </summary>
public sealed class TableCapture : IDisposable
{
    private readonly Func<string?> helper;
    private readonly Func<string?> script;
    private readonly Func<bool> bigOmahaAsPlo4;
    private readonly Func<bool> winnings;
    private readonly Func<Task<IReadOnlyDictionary<string, string>?>>? bundle;
    private readonly HandLogWriter writer;
    private readonly object gate = new();
    private readonly Dictionary<string, (EngineTable Table, HandProcessor Processor)> tables = new();
    private readonly Dictionary<int, string> lobbies = new();
    private PythonEventFeed? feed;

    public TableCapture(Func<string?> helper, Func<string?> script, Func<string> output, Func<bool> bigOmahaAsPlo4, Func<bool> winnings,
        Func<Task<IReadOnlyDictionary<string, string>?>>? bundle = null)
    {
        this.helper = helper;
        this.script = script;
        this.bigOmahaAsPlo4 = bigOmahaAsPlo4;
        this.winnings = winnings;
        this.bundle = bundle;
        writer = new HandLogWriter(output);
    }

    /// <summary>The hero's result per written hand, for the session profit.</summary>
    public ThroughputMeter Profit { get; } = new();

    public event Action<LogLevel, string>? Log;

    /// <summary>Pot and amount to call changed at a table (null clears them).</summary>
    public event Action<EngineTable, HandSnapshot?>? Snapshot;

    /// <summary>It became, or stopped being, the hero's turn at a table.</summary>
    public event Action<EngineTable, bool>? Turn;

    /// <summary>A finished hand was written; the text is the file's path.</summary>
    public event Action<EngineTable, string>? HandWritten;

    /// <summary>A hand could not be followed or written; the text says why.</summary>
    public event Action<EngineTable, string>? HandFailed;

    /// <summary>The feed waits for, attached to or lost the game client.</summary>
    public event Action<FeedState>? FeedChanged;

    public bool Running => Volatile.Read(ref feed) != null;

    public IReadOnlyList<EngineTable> Tables
    {
        get { lock (gate) return tables.Values.Select(t => t.Table).ToList(); }
    }

    /// <summary>The name of a game client the feed is attached to.</summary>
    public string? LobbyName(int lobby)
    {
        lock (gate) return lobbies.GetValueOrDefault(lobby);
    }

    public void Start()
    {
        PythonEventFeed started;
        lock (gate)
        {
            if (feed != null) return;
            tables.Clear();
            lobbies.Clear();
            Profit.Reset();
            feed = started = new PythonEventFeed(helper, script, bundle);
        }
        started.Start(Handle,
            (important, text) => Log?.Invoke(important ? LogLevel.Important : LogLevel.Trace, text),
            change =>
            {
                Log?.Invoke(LogLevel.Information, change.ToString());
                FeedChanged?.Invoke(change.GetState());
            });
    }

    public void Stop()
    {
        var stopping = Interlocked.Exchange(ref feed, null);
        if (stopping == null) return;
        stopping.Dispose();
        Profit.Stop();
    }

    public void Dispose() => Stop();

    /// <summary>Forgets a table that has closed; a hand still open on it is dropped.</summary>
    public void Forget(string key)
    {
        lock (gate) tables.Remove(key);
    }

    /// <summary>One event from the feed.</summary>
    public void Handle(EntityBase ev)
    {
        switch (ev)
        {
            case TrackerAttached attached:
                lock (gate) lobbies[attached.Ordinal] = $"#{attached.Ordinal + 1} · {attached.ProcessId}";
                return;
            case TrackerRemoved removed:
                lock (gate)
                {
                    lobbies.Remove(removed.Ordinal);
                    foreach (var gone in tables.Where(t => t.Value.Table.Lobby == removed.Ordinal).Select(t => t.Key).ToList())
                        tables.Remove(gone);
                }
                return;
        }

        var (table, processor) = Follow(ev);
        switch (ev)
        {
            case GameSession info:
                table.Name = info.Label;
                table.Game = info.GameType.ToString();
                return;
            case SnapshotEvent snapshot:
                Snapshot?.Invoke(table, snapshot.Snapshot);
                return;
            case TurnEvent turn:
                Turn?.Invoke(table, turn.IsHeroTurn);
                return;
        }

        GameRound? round;
        try
        {
            lock (processor) round = processor.ApplyAction(ev);
        }
        catch (UpdateException err)
        {
            // The processor cannot go on with this hand; the next hand starts clean.
            lock (processor) processor.ClearHand();
            table.Errors++;
            HandFailed?.Invoke(table, err.Message);
            return;
        }
        if (round != null) Write(table, round);
    }

    // The table an event belongs to, taken up on its first event.
    private (EngineTable Table, HandProcessor Processor) Follow(EntityBase ev)
    {
        lock (gate)
        {
            if (!tables.TryGetValue(ev.Id, out var entry))
                tables[ev.Id] = entry = (new EngineTable(ev.Id, ev.Id) { Lobby = LobbyOf(ev.Id) }, new HandProcessor());
            return entry;
        }
    }

    // A table's id is its channel's label followed by the table's number in the channel, as the
    // feed makes them; the longest label of an attached client that the id begins with wins.
    // Caller holds gate.
    private int LobbyOf(string id) =>
        lobbies.Keys.Append(0).Distinct()
            .Select(o => (Ordinal: o, Label: o == 0 ? Localization.StringTable.GetString26() : Localization.StringTable.GetString1025() + o))
            .Where(l => id.StartsWith(l.Label, StringComparison.Ordinal))
            .OrderByDescending(l => l.Label.Length)
            .Select(l => l.Ordinal)
            .FirstOrDefault();

    private void Write(EngineTable table, GameRound round)
    {
        try
        {
            table.Name = round.TableName;
            table.Stakes = HandHistoryFormatter.FormatAmount(round.SmallBlind) + "/" + HandHistoryFormatter.FormatAmount(round.BigBlind);
            // Big Omaha may be kept as four-card Omaha, for trackers that know no other.
            if (bigOmahaAsPlo4() && HandSelection.IsOmaha(round)) HandSelection.SelectOmahaHands(round);
            string path = writer.WriteLogEntry(round, HandHistoryFormatter.FormatHand(round, winnings()));
            table.Hands++;
            if (RoundNetCalculator.ComputeNet(round) is decimal net)
            {
                Profit.RecordEvent();
                Profit.AddBase(net);
            }
            HandWritten?.Invoke(table, path);
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException or UpdateException)
        {
            table.Errors++;
            HandFailed?.Invoke(table, err.Message);
        }
    }
}
