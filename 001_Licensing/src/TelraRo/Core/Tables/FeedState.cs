namespace TelraRo.Core.Tables;

/// <summary>
/// What the event feed reports about its helper: waiting for the poker client, attached to it,
/// detached again, refused by it, or failed (and retrying).
/// </summary>
public enum FeedState { Waiting, Attached, Detached, Denied, Failed }
