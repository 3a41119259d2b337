using Licensing;

namespace TelraRo.Feed;

/// <summary>A source of table events: hand events, log lines and changes of its own state.</summary>
public interface IEventFeed
{
    void Start(Action<EntityBase> onEvent, Action<bool, string> onLog, Action<FeedEntry> changed);
}
