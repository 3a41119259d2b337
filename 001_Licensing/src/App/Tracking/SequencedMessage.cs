using System.Text.Json;

namespace App.Tracking;

/// <summary>
/// A message MessageSequencer released in order: its type, the ordinal that names the table it
/// belongs to, and its payload.
/// </summary>
public sealed record SequencedMessage(string Key, int? Ordinal, JsonElement Payload)
{
    public string GetName() => Key;
}
