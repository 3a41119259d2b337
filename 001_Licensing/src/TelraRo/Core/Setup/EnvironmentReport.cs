using Licensing;

namespace TelraRo.Core.Setup;

// A tracker found on this computer: its name, its folder when known, whether it runs, and its mod folders.
public sealed record EngineLocation(string DisplayName, string? InstallPath, bool IsRunning, IReadOnlyList<string> ModFolders);

// The install checks' answers, one per setup step, and the tracker they were made against.
public sealed record EnvironmentReport(
    CheckItem ClubGg,
    CheckItem Python,
    CheckItem RequiredFiles,
    CheckItem Installation,
    CheckItem Output,
    EngineLocation? Tracker);
