namespace TelraRo.Tests;

/// <summary>Files and folders the tests share.</summary>
static class TestFiles
{
    /// <summary>A file of this repository, found from the test's output folder.</summary>
    internal static string RepoFile(string relative)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "TelraRo.sln"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, relative);
    }

    internal static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "telraro-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
