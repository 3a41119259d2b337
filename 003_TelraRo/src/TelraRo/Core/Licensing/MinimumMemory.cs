namespace TelraRo.Core.Licensing;

/// <summary>
/// The minimum version last published on the feed and when it was first seen, kept between runs so
/// the floor still applies when the feed cannot be reached. Empty when the feed has no floor.
/// </summary>
public sealed record MinimumMemory(Version? Floor, DateTimeOffset? SeenAt)
{
    public static readonly MinimumMemory None = new(null, null);
}
