using System.Security.Cryptography;
using Licensing;
using Localization;

namespace TelraRo.Feed;

/// <summary>
/// Checks the helper shipped beside the exe against the signed update list there, before the helper
/// may be given a bundle.
/// </summary>
internal static class ManifestVerifier
{
    /// <summary>
    /// Null when the list verifies against the built-in keyring and names the helper with the helper's
    /// own SHA-256. Otherwise what failed: the list's file name, the helper's entry name, or the
    /// reason a file could not be read.
    /// </summary>
    public static string? LoadManifest(string baseDir)
    {
        try
        {
            UpdateManifest? manifest = UpdateManifest.ParseSignedManifest(
                File.ReadAllText(Path.Combine(baseDir, UpdateManifest.ManifestFileName)), LicenseKey.ParseList(null));
            if (manifest == null)
                return UpdateManifest.ManifestFileName;

            string helper = StringTable.GetString57() + '/' + StringTable.GetString58();
            string sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(baseDir, helper))));
            return manifest.MatchesEntry(helper, sha256) ? null : helper;
        }
        catch (Exception err) when (err is IOException or UnauthorizedAccessException)
        {
            return err.Message;
        }
    }
}
