using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Licensing;
using Localization;

namespace App.Tracking;

/// <summary>
/// Hit and miss counters that survive restarts. Each key is hashed to its own section of a
/// shared JSON file; a change is written after a short delay, atomically (temp + move).
/// </summary>
public sealed class PersistentCounter : IDisposable
{
    private readonly string _path;
    private readonly string _section;

    /// <summary>
    /// How long a pending write waits, after the last change asking for one, before
    /// <see cref="Flush"/> runs.
    /// </summary>
    private readonly TimeSpan _interval;

    // Guards _dirty, _timer, _stopped and _state. The file itself is guarded by FileLock.
    private readonly object _lock = new();
    private Timer _timer;
    private bool _dirty;
    private bool _stopped;
    private CounterState _state = new CounterState();

    private event Action Changed;

    private PersistentCounter(string path, string section, TimeSpan interval)
    {
        _path = path;
        _section = section;
        _interval = interval;
    }

    /// <summary>The counters' own file, under the roaming data directory.</summary>
    public static string GetStorageDirectory()
        => Path.Combine(UpdatePaths.RoamingDataDirectory, StringTable.GetString674());

    public long GetHits()
    {
        lock (_lock) return _state.GetHits();
    }

    public long GetMisses()
    {
        lock (_lock) return _state.GetMisses();
    }

    /// <summary>Subscribes to notifications raised after each recorded hit or miss.</summary>
    public void AddChanged(Action handler) => Changed += handler;

    public void RemoveChanged(Action handler) => Changed -= handler;

    /// <summary>Returns a 32-character hex token that is stable for a given key.</summary>
    public static string HashKey(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim().ToLowerInvariant()))).Substring(0, 32);

    /// <summary>Creates or loads the counters for the given key from the default file.</summary>
    public static PersistentCounter Open(string key)
        => OpenWithDelay(key, GetStorageDirectory(), TimeSpan.FromSeconds(2d));

    /// <summary>
    /// Here path is the JSON file itself, not a folder. Open passes GetStorageDirectory() as that
    /// file path.
    /// </summary>
    public static PersistentCounter OpenWithDelay(string key, string path, TimeSpan interval)
    {
        string section = HashKey(key);
        PersistentCounter counter = new PersistentCounter(path, section, interval);
        // An unreadable or missing file gives an empty map, so the counters start at zero.
        if (ReadAll(path).TryGetValue(section, out CounterState saved))
            counter._state = saved;
        return counter;
    }

    public void RecordHit() => Record(true);

    public void RecordMiss() => Record(false);

    private void Record(bool hit)
    {
        lock (_lock)
        {
            if (_stopped) return;
            if (hit) _state.SetHits(_state.GetHits() + 1); else _state.SetMisses(_state.GetMisses() + 1);
            _dirty = true;
            if (_timer == null)
                _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
            // Every change pushes the timer back by the full interval. A steady stream of changes
            // faster than the interval postpones the write until the changes pause or Flush is
            // called.
            _timer.Change(_interval, Timeout.InfiniteTimeSpan);
        }
        // Raised outside _lock, so handlers can take their time without blocking other recorders.
        // Handler exceptions are swallowed.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// Writes any pending change at once; a no-op if there is nothing pending. If the write
    /// fails the change stays pending. The timer's own callback calls this too.
    /// </summary>
    public void Flush()
    {
        CounterState snapshot;
        lock (_lock)
        {
            // The dirty flag is cleared before the write. A change that arrives during the write
            // sets it again, so that change is written next time.
            if (!_dirty) return;
            _dirty = false;
            // The snapshot lets the slow file work below run without holding _lock.
            snapshot = new CounterState();
            snapshot.SetHits(_state.GetHits());
            snapshot.SetMisses(_state.GetMisses());
        }
        try
        {
            lock (FileLock)
            {
                // Read, modify and write under one static lock, so the other keys' sections in the
                // shared file are kept. Two counters saving at once cannot lose each other's
                // entries.
                Dictionary<string, CounterState> file = ReadAll(_path, forWrite: true);
                file[_section] = snapshot;
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                string tmp = _path + StringTable.GetString87();
                // Default options: the file is compact JSON with field names _hits and _misses,
                // made visible by JsonInclude.
                File.WriteAllText(tmp, JsonSerializer.Serialize(file));
                File.Move(tmp, _path, overwrite: true);
            }
        }
        catch
        {
            // The timer is not re-armed. The pending change is retried on the next Record or on an
            // explicit Flush or Dispose.
            lock (_lock) { _dirty = true; }
        }
    }

    public void Dispose()
    {
        Timer timer;
        lock (_lock)
        {
            // A second Dispose returns here and does not flush again. Set before the timer is
            // taken, so a Record from now on is ignored and makes no new timer.
            if (_stopped) return;
            _stopped = true;
            timer = _timer;
            _timer = null;
        }
        // Disposed before the final flush so no new timer tick is queued. A tick already running
        // may still flush alongside; FileLock keeps the file writes apart.
        timer?.Dispose();
        Flush();
    }

    private static Dictionary<string, CounterState> ReadAll(string path, bool forWrite = false)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, CounterState>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (!forWrite || e is JsonException) { }
        // A parse error yields an empty map, and so does a read error outside a Flush. A Flush
        // that cannot read the file throws instead, so it does not overwrite the other sections.
        return new();
    }

    private static readonly object FileLock = new();

    private void OnTimer(object state) { Flush(); }

    private sealed class CounterState
    {
        /// <summary>
        /// Private fields need JsonInclude to be serialised; their names are the stored JSON keys.
        /// </summary>
        [JsonInclude] private long _hits;
        [JsonInclude] private long _misses;

        public long GetHits() { return _hits; }
        public void SetHits(long value) { _hits = value; }
        public long GetMisses() { return _misses; }
        public void SetMisses(long value) { _misses = value; }
    }
}
