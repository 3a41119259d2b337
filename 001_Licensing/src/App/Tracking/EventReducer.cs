using Licensing;
using Localization;

namespace App.Tracking;

/// <summary>
/// Turns one feed channel's ordered messages into hand events. A message's ordinal names the table
/// it belongs to, and each table has its own HandParser, made on the table's first message and
/// finished when the table closes or the channel is drained.
/// </summary>
public sealed class EventReducer
{
    private readonly Action<string> _diagnostic;
    private readonly string _label;
    private readonly Dictionary<int, HandParser> _tables = new();

    /// <summary>The label goes in front of each table's ordinal to make the table's id.</summary>
    public EventReducer(Action<string> diagnostic, string label)
    {
        _diagnostic = diagnostic;
        _label = label;
    }

    public IReadOnlyList<EntityBase> Apply(SequencedMessage message)
    {
        int table = message.Ordinal.GetValueOrDefault();
        if (message.GetName() == StringTable.GetString578())
            return _tables.Remove(table, out HandParser? closed) ? closed.Finish() : Array.Empty<EntityBase>();

        if (!_tables.TryGetValue(table, out HandParser? parser))
            _tables[table] = parser = new HandParser(_label + table, _diagnostic);
        return parser.ProcessMessage(message.GetName(), message.Payload);
    }

    /// <summary>Finishes every table, as at the end of the stream, and forgets them.</summary>
    public IEnumerable<EntityBase> Drain()
    {
        var events = _tables.Values.SelectMany(parser => parser.Finish()).ToList();
        _tables.Clear();
        return events;
    }
}
