using Licensing;
using Localization;
using TelraRo.Core.Setup;
using Xunit;

namespace TelraRo.Tests;

public class InstallChecksTests
{
    static string NewDir(params string[] parts)
    {
        // Each call makes a fresh folder so that tests never share files.
        string dir = Path.Combine([Path.GetTempPath(), "telraro-test-" + Guid.NewGuid().ToString("N"), .. parts]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void The_tracker_is_found_in_the_first_common_root_holding_it()
    {
        string tracker = StringTable.GetString89();
        // Two roots both hold the tracker folder; only the first may be reported.
        string first = Path.GetDirectoryName(NewDir(tracker))!, second = Path.GetDirectoryName(NewDir(tracker))!;
        // Every probe except the common roots returns empty or false, so only a root can find the
        // install.
        var targets = new InstallChecks.DetectionTargets(() => [], Directory.Exists, _ => false, [first, second], _ => []);

        EngineLocation? found = InstallChecks.FindInstallation(targets);

        Assert.Equal((tracker, Path.Combine(first, tracker), false), (found?.DisplayName, found?.InstallPath, found?.IsRunning));
        // A found install that is not running checks as Warn.
        Assert.Equal(CheckState.Warn, InstallChecks.CheckInstallation(found!).Status);
        Assert.Null(InstallChecks.FindInstallation(targets with { CommonRoots = [] }));
    }
}
