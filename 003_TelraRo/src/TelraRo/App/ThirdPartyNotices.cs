/*
 * Returns the full path of the notices file in the given directory when it exists, otherwise null.
 */
using System.IO;
using App.Strings;

namespace TelraRo.App;

public static class ThirdPartyNotices
{
    public const string FileName = "THIRD-PARTY-NOTICES.txt";

    public static string? FindPath(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, StringTable.StringAt351());
        return File.Exists(path) ? path : null;
    }
}
