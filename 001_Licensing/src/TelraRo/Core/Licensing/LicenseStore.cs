using System.Text.Json;
using Licensing;
using Localization;

namespace TelraRo.Core.Licensing;

// What the licence client keeps between runs: the session's refresh token, the signed pass, the account the pass
// was issued to, and the latest issue time seen (which never moves backwards).
public sealed class LicenseData
{
    public string? RefreshToken { get; set; }
    public string? Pass { get; set; }
    public string? SessionId { get; set; }
    public long LastSeenUnix { get; set; }
}

// Keeps LicenseData as JSON in the user's data folder; saves are atomic (temp file, then move).
public sealed class LicenseStore
{
    public const string FileName = "license.json";

    private readonly string _path;

    public LicenseStore(string? path = null)
    {
        _path = path ?? Path.Combine(UpdatePaths.RoamingDataDirectory, FileName);
    }

    /// <summary>The saved record, or an empty one when there is none or it cannot be read.</summary>
    public LicenseData Load()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<LicenseData>(File.ReadAllText(_path)) ?? new LicenseData() : new LicenseData();
        }
        catch
        {
            return new LicenseData();
        }
    }

    public void Save(LicenseData data)
    {
        try
        {
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                string temporaryPath = _path + StringTable.GetString87();
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(data));
                File.Move(temporaryPath, _path, true);
            }
        }
        catch
        {
            // A record that cannot be written is kept in memory for this run.
        }
    }
}
