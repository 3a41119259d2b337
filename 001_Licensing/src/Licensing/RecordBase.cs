namespace Licensing;

/// <summary>
/// Base of the records a finished hand keeps in play order (blinds, actions, board cards, showdown, wins).
/// </summary>
public abstract record RecordBase;
