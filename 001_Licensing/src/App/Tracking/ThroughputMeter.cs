namespace App.Tracking;

/// <summary>
/// Thread-safe session counters. Every member takes the same lock.
/// </summary>
public sealed class ThroughputMeter {
  private readonly object sync = new();
  private DateTime startedAt;
  private DateTime? stoppedAt;
  private decimal baseTotal;
  private decimal extraTotal;
  private bool hasExtra;
  private int eventCount;
  private DateTime? lastEventAt;
  private readonly List<decimal> samples = new();

  // Running totals are sampled into a series. Once it exceeds MaxSamples it is halved by dropping
  // every other point, and from then on only every sampleStride-th addition is sampled, so the series
  // stays bounded however long the session runs. sampleCounter counts additions between samples.
  public const int MaxSamples = 500;
  private int sampleStride = 1;
  private int sampleCounter;

  public void Reset() {
    lock (sync) {
      startedAt = DateTime.UtcNow;
      stoppedAt = null;
      baseTotal = 0m;
      extraTotal = 0m;
      hasExtra = false;
      eventCount = 0;
      lastEventAt = null;
      samples.Clear();
      sampleStride = 1;
      sampleCounter = 0;
    }
  }

  /// <summary>
  /// Has no effect before the first Reset, and only the first Stop after a Reset takes effect, so
  /// the elapsed time freezes at that point.
  /// </summary>
  public void Stop() { lock (sync) { if (startedAt != default && stoppedAt == null) { stoppedAt = DateTime.UtcNow; } } }

  public void AddBase(decimal amount) {
    lock (sync) { baseTotal += amount; AddSample(); }
  }

  // Only every sampleStride-th call records a point...
  private void AddSample() {
    // Example: at the 501st sample, 251 points remain and the stride becomes 2, so every second
    // addition is sampled from then on.
    if (++sampleCounter < sampleStride) return;
    sampleCounter = 0;
    samples.Add(baseTotal + extraTotal);
    if (samples.Count > MaxSamples) {
      // ...and when the series grows too long it is halved by removing every other value. The first
      // value is preserved.
      for (int index = 1; index < samples.Count; index++) samples.RemoveAt(index);
      sampleStride *= 2;
    }
  }

  /// <summary>
  /// A zero amount is ignored entirely. It neither sets hasExtra nor counts toward sampling.
  /// </summary>
  public void AddExtra(decimal amount) { lock (sync) { if (amount != 0m) { extraTotal += amount; hasExtra = true; AddSample(); } } }

  public decimal GetExtraTotal() { lock (sync) return extraTotal; }

  public bool HasExtra() { lock (sync) return hasExtra; }

  public decimal GetTotal() { lock (sync) return baseTotal + extraTotal; }

  public decimal[] GetSamples() { lock (sync) return samples.ToArray(); }

  public void RecordEvent() { lock (sync) { eventCount++; lastEventAt = DateTime.UtcNow; } }

  public decimal GetBaseTotal() { lock (sync) return baseTotal; }

  public int GetEventCount() { lock (sync) return eventCount; }

  public DateTime? GetLastEventTime() { lock (sync) return lastEventAt; }

  /// <summary>
  /// A default startedAt means Reset has never been called.
  /// </summary>
  public bool IsStarted() { lock (sync) return startedAt != default; }

  public TimeSpan GetElapsed() { lock (sync) return startedAt == default ? TimeSpan.Zero : (stoppedAt ?? DateTime.UtcNow) - startedAt; }
}
