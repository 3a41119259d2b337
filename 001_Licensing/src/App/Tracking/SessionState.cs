namespace App.Tracking;

/// <summary>
/// The state of a tracked table's session (TableSettings.State). Nothing in the program names a
/// state yet, so none is listed; the default value stands for "not set".
/// </summary>
public enum SessionState
{
}
