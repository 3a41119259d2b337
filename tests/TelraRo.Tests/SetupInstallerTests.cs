using TelraRo.Setup;
using Xunit;
using static TelraRo.Tests.TestFiles;

namespace TelraRo.Tests;

public class SetupInstallerTests
{
    [Fact]
    public void Reinstall_keeps_user_files_and_never_overwrites_what_the_install_placed()
    {
        string install = NewDir(), backup = NewDir();
        Directory.CreateDirectory(Path.Combine(install, "current"));
        Directory.CreateDirectory(Path.Combine(install, "packages"));
        Directory.CreateDirectory(Path.Combine(install, "account"));
        File.WriteAllText(Path.Combine(install, "current", "TelraRo.App.exe"), "app");
        File.WriteAllText(Path.Combine(install, "Update.exe"), "updater");
        File.WriteAllText(Path.Combine(install, "core.dll"), "lib");
        File.WriteAllText(Path.Combine(install, "settings.json"), "saved settings");
        File.WriteAllText(Path.Combine(install, "account", "licence.dat"), "saved licence");

        // Only the account folder and settings.json count as user data; the app, updater, library,
        // current and packages do not.
        var saved = Directory.GetFileSystemEntries(install).Where(Installer.IsUserData)
            .Select(Path.GetFileName).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "account", "settings.json" }, saved);

        // User data is copied out before the folder is wiped.
        Installer.SaveUserData(install, backup);

        // The fresh install wipes the folder and places its own settings file.
        Directory.Delete(install, true);
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "settings.json"), "fresh settings");

        // Restore keeps the fresh settings.json placed by the install and brings back only what is
        // missing, such as the licence.
        Assert.True(Installer.Restore(backup, install));
        Assert.Equal("fresh settings", File.ReadAllText(Path.Combine(install, "settings.json")));
        Assert.Equal("saved licence", File.ReadAllText(Path.Combine(install, "account", "licence.dat")));
    }

    [Fact]
    public void Missing_embedded_installer_answers_CouldNotPrepare_and_leaves_no_work_folder()
    {
        // The work folders are listed before the run, so a leftover folder shows as a difference.
        string before = string.Join("|", Directory.GetDirectories(Path.GetTempPath(), "TelraRo-Setup-*"));

        // No installer is embedded in the test run, so Run cannot prepare one.
        var result = Installer.Run(out string saved);

        Assert.Equal(InstallResult.CouldNotPrepare, result);
        Assert.Null(saved);
        // The failed run leaves no TelraRo-Setup-* folder behind.
        Assert.Equal(before, string.Join("|", Directory.GetDirectories(Path.GetTempPath(), "TelraRo-Setup-*")));
    }
}
