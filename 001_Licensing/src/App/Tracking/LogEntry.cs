using TelraRo.Core.Engine;

namespace App.Tracking;

/// <summary>
/// A single log entry.
/// </summary>
public sealed record LogEntry(DateTime Timestamp, LogLevel Level, string Message);
