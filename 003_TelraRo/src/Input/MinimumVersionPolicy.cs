using System.IO;
using System.Text.Json;
using App.Strings;
using TelraRo.Core.Licensing;

namespace Input;

/// <summary>
/// The minimum-version policy: the floor published on the feed locks out any build below it. The
/// last floor is remembered, so going offline does not lift it.
/// </summary>
internal static class MinimumVersionPolicy
{
    private const string MemoryFileName = "minimum-version.json";

    /// <summary>The floor from the feed's floor file: its first non-empty line, as a version.</summary>
    public static Version? ParseFloor(string? floorText) =>
        ParseVersion(floorText?.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0));

    /// <summary>
    /// A version such as 1.4, v1.4.2 or 1.4.2-beta.1, with missing parts as 0 so that it compares
    /// equal to the four-part assembly version; null when it cannot be read.
    /// </summary>
    public static Version? ParseVersion(string? text)
    {
        text = text?.Trim().TrimStart('v', 'V');
        if (string.IsNullOrEmpty(text))
            return null;
        var end = text.IndexOfAny(['-', '+']);
        if (end >= 0)
            text = text[..end];
        if (!text.Contains('.'))
            text += ".0";
        return Version.TryParse(text, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
    }

    /// <summary>
    /// Locked when the installed build is below the floor. A fetched answer replaces the memory (a
    /// feed without a floor clears it); without one the remembered floor applies.
    /// </summary>
    public static MinimumGate Evaluate(Version installed, Version? floor, bool fetched, MinimumMemory rule,
        DateTimeOffset now, out MinimumMemory next)
    {
        if (fetched)
            next = floor is null ? MinimumMemory.None : floor == rule.Floor ? rule : new MinimumMemory(floor, now);
        else
            next = rule;
        return next.Floor is { } min && Normalize(installed) < min ? MinimumGate.Locked : MinimumGate.Normal;
    }

    private static Version Normalize(Version v) => ParseVersion(v.ToString()) ?? v;

    /// <summary>The remembered floor, or none when the file is missing or unreadable.</summary>
    public static MinimumMemory LoadMemory(string? path)
    {
        try
        {
            return JsonSerializer.Deserialize<MinimumMemory>(File.ReadAllText(path ?? DefaultPath())) ?? MinimumMemory.None;
        }
        catch
        {
            return MinimumMemory.None;
        }
    }

    /// <summary>Saves the memory; a failed write only loses what is remembered for offline starts.</summary>
    public static void SaveMemory(MinimumMemory memory, string? path)
    {
        try
        {
            path ??= DefaultPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(memory));
        }
        catch
        {
        }
    }

    private static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.StringAt170(), MemoryFileName);
}
