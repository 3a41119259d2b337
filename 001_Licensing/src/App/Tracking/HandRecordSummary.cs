namespace App.Tracking;

/// <summary>
/// The summary a HandRecord may carry. Nothing in the program makes or reads one yet, so it holds no
/// members; a HandRecord prints and compares it as a whole.
/// </summary>
public sealed class HandRecordSummary
{
}
