/*
 * Runs each registered action once per timer tick on the dispatcher thread, ignoring duplicates,
 * starting the timer on the first registration and stopping it when the last one is cancelled.
 */
using System.Windows.Threading;

namespace Input;

internal sealed class ActionScheduler
{
    private readonly DispatcherTimer _timer;
    private readonly List<Action> _subscribers = [];
    /// <summary>
    /// Rebuilt on every change, so OnTick loops over an array that a subscriber calling Enqueue or
    /// Cancel cannot alter mid-loop.
    /// </summary>
    private Action[] _snapshot = [];

    public ActionScheduler(TimeSpan period)
    {
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = period };
        _timer.Tick += OnTick;
    }

    public void Enqueue(Action subscriber)
    {
        if (_subscribers.Contains(subscriber)) return;
        _subscribers.Add(subscriber);
        _snapshot = [.. _subscribers];
        if (!_timer.IsEnabled) _timer.Start();
    }

    public void Cancel(Action subscriber)
    {
        if (!_subscribers.Remove(subscriber)) return;
        _snapshot = [.. _subscribers];
        if (_subscribers.Count == 0) _timer.Stop();
    }

    private void OnTick(object? tickSender, EventArgs tickArguments)
    {
        foreach (var subscriber in _snapshot)
        {
            // An exception from one subscriber is swallowed so the rest still run this tick.
            try { subscriber(); } catch { }
        }
    }
}
