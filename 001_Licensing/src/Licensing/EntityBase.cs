namespace Licensing;

/// <summary>
/// Base of the events the hand tracking passes on (the parser's hand events and the feed's own).
/// Id names the table an event belongs to; events that belong to no table leave it null.
/// </summary>
public abstract record EntityBase(string? Id = null);
