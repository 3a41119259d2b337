using Input;
using TelraRo.Core.Licensing;
using Xunit;

namespace TelraRo.Tests;

// The minimum-version policy behind UpdateCoordinator.EvaluateMinimumGateAsync.
public class MinimumGateTests
{
    static readonly Version Installed = new(1, 4, 2, 0);
    static readonly DateTimeOffset Now = new(2025, 3, 5, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("1.4.2\n", "1.4.2.0")]
    [InlineData("\n  v1.5-beta.2 \r\n1.9", "1.5.0.0")]
    [InlineData("2", "2.0.0.0")]
    [InlineData("soon", null)]
    [InlineData(null, null)]
    public void Floor_text_reads_its_first_line_as_a_four_part_version(string? text, string? expected) =>
        Assert.Equal(expected is null ? null : Version.Parse(expected), MinimumVersionPolicy.ParseFloor(text));

    [Fact]
    public void A_fetched_floor_decides_and_is_remembered_for_offline_starts()
    {
        // Below the published floor: locked, and the floor is remembered with the time it was seen.
        Assert.Equal(MinimumGate.Locked, MinimumVersionPolicy.Evaluate(Installed, MinimumVersionPolicy.ParseFloor("1.5"), true, MinimumMemory.None, Now, out var seen));
        Assert.Equal(new MinimumMemory(new Version(1, 5, 0, 0), Now), seen);

        // The same floor later keeps what is stored, so nothing is written again.
        Assert.Equal(MinimumGate.Locked, MinimumVersionPolicy.Evaluate(Installed, MinimumVersionPolicy.ParseFloor("1.5"), true, seen, Now.AddDays(3), out var again));
        Assert.Same(seen, again);

        // Offline, the remembered floor still applies; a build that reached it passes.
        Assert.Equal(MinimumGate.Locked, MinimumVersionPolicy.Evaluate(Installed, null, false, seen, Now, out var offline));
        Assert.Same(seen, offline);
        Assert.Equal(MinimumGate.Normal, MinimumVersionPolicy.Evaluate(new Version(1, 5, 0, 0), null, false, seen, Now, out _));

        // A floor equal to the installed build, or a feed that answers without one, lets it run;
        // the latter also forgets the floor.
        Assert.Equal(MinimumGate.Normal, MinimumVersionPolicy.Evaluate(Installed, MinimumVersionPolicy.ParseFloor("1.4.2"), true, seen, Now, out _));
        Assert.Equal(MinimumGate.Normal, MinimumVersionPolicy.Evaluate(Installed, null, true, seen, Now, out var cleared));
        Assert.Equal(MinimumMemory.None, cleared);
    }

    [Fact]
    public void The_memory_survives_a_restart_and_a_missing_or_broken_file_reads_as_none()
    {
        string path = Path.Combine(Path.GetTempPath(), "telraro-test-" + Guid.NewGuid().ToString("N"), "floor.json");
        Assert.Equal(MinimumMemory.None, MinimumVersionPolicy.LoadMemory(path));

        var memory = new MinimumMemory(new Version(1, 5, 0, 0), Now);
        MinimumVersionPolicy.SaveMemory(memory, path);
        Assert.Equal(memory, MinimumVersionPolicy.LoadMemory(path));

        File.WriteAllText(path, "{ not json");
        Assert.Equal(MinimumMemory.None, MinimumVersionPolicy.LoadMemory(path));
    }
}
