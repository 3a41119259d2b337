using System;
using System.Collections.Generic;
using System.Linq;
using TelraRo.Core.Licensing;
using Localization;

namespace Licensing;

/// <summary>Spacing of repeated emails of one kind to one address.</summary>
public sealed class EmailAttemptLimiter
{
    private const int MaxEntries = 200;

    private static readonly TimeSpan[] _backoffs = [TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5)];
    private static readonly TimeSpan _failureWindow = TimeSpan.FromHours(1);

    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly Dictionary<string, (int ConsecutiveFailures, DateTimeOffset NotBefore, DateTimeOffset LastAttempt)> _state = [];

    /// <summary>Creates a throttle; the wall-clock function exists so tests can make the backoffs elapse in moments.</summary>
    public EmailAttemptLimiter(Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    private static string Key(EmailKind kind, string label)
    {
        // The kind is part of the key, so each kind of email to one address keeps its own count
        // and cooldown.
        return kind.ToString() + StringTable.GetString253() + label.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// How long to wait before another email of this kind to this address, or zero.
    /// The address is compared trimmed and case-insensitively.
    /// </summary>
    public TimeSpan GetRemainingCooldown(EmailKind kind, string label)
    {
        lock (_gate)
        {
            if (!_state.TryGetValue(Key(kind, label), out (int, DateTimeOffset NotBefore, DateTimeOffset) state))
            {
                return TimeSpan.Zero;
            }

            TimeSpan remaining = state.NotBefore - _now();
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Records an email of this kind to this address and starts the wait before the next one; attempts following each
    /// other within an hour wait longer each time.
    /// </summary>
    public void RecordAttempt(EmailKind kind, string label)
    {
        lock (_gate)
        {
            DateTimeOffset now = _now();
            string key = Key(kind, label);
            // An attempt within an hour of the previous one for this key adds one to the run.
            // After an hour or more, or for a new key, the run restarts at 1.
            int consecutive = _state.TryGetValue(key, out (int, DateTimeOffset, DateTimeOffset LastAttempt) previous) && now - previous.LastAttempt < _failureWindow
                ? previous.Item1 + 1
                : 1;

            // Stale entries are pruned only when the table is full and this key is new. Entries
            // idle for at least an hour are dropped.
            if (_state.Count >= MaxEntries && !_state.ContainsKey(key))
            {
                foreach (string stale in _state.Where(p => now - p.Value.LastAttempt >= _failureWindow).Select(p => p.Key).ToList())
                {
                    _state.Remove(stale);
                }
            }

            // If every entry is still within the hour, this attempt is not recorded, so the
            // address gets no cooldown.
            if (_state.Count >= MaxEntries && !_state.ContainsKey(key))
            {
                return;
            }

            // Runs of 1, 2 and 3 or more wait 60 seconds, 2 minutes and 5 minutes. A 7th attempt
            // within the hour still waits 5 minutes.
            _state[key] = (consecutive, now + _backoffs[Math.Min(consecutive, _backoffs.Length) - 1], now);
        }
    }

    /// <summary>
    /// A wait as minutes and seconds, rounded up to the whole second so 59.2&#160;seconds is not shown as 0:59.
    /// </summary>
    public static string FormatDuration(TimeSpan wait)
    {
        int seconds = (int)Math.Ceiling(Math.Max(0, wait.TotalSeconds));
        // 125 seconds is shown as "2:05"; minutes are not wrapped into hours.
        return $"{seconds / 60}:{seconds % 60:D2}";
    }
}
