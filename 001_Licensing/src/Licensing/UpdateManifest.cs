/*
 * Verifies a JSON wrapper that holds a signed text body, then builds a lookup of names to SHA-256
 * digest strings. ParseSignedManifest is the only way to get an instance. It reads the body, the
 * signature and an optional key id, picks a trusted key, and checks the signature over the UTF-8
 * body before parsing any lines. MatchesEntry then compares a caller's digest with the stored one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Localization;

namespace Licensing;

/// <summary>
/// A signed update list: a text body whose first line is a format tag, whose second line
/// carries the version, and whose remaining lines are "name:sha256" entries. The body is
/// accepted only when its ECDSA P-256 signature verifies against one of the trusted keys.
/// </summary>
public sealed class UpdateManifest
{
    public const string ManifestFileName = "update-manifest.json";

    public const string ManifestVersionTag = "telraro-update-manifest-v1";

    private readonly string _version;

    /// <summary>
    /// Names are compared with ordinal, case-sensitive rules. Each value is a 64-character string
    /// whose characters are not checked.
    /// </summary>
    private readonly Dictionary<string, string> _entries;

    private UpdateManifest(string version, Dictionary<string, string> entries)
    {
        _version = version;
        _entries = entries;
    }

    public string Version => _version;

    public bool MatchesEntry(string name, string expectedSha256)
    {
        // A name that is not in the list never matches. Letter case in the digest is ignored.
        return _entries.TryGetValue(name, out string? sha) && string.Equals(sha, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses and verifies a signed update list. Returns null for any unsigned, unparseable,
    /// or invalidly-signed input.
    /// </summary>
    public static UpdateManifest? ParseSignedManifest(string raw, IReadOnlyList<LicenseKey> trustedKeys)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            JsonElement root = document.RootElement;
            // GetProperty throws when the property is missing, and the catch below turns that into
            // null.
            string? body = root.GetProperty(StringTable.GetString395()).GetString();
            string? signature = root.GetProperty(StringTable.GetString396()).GetString();
            // A key id that is missing or not a string reaches FindKey as null.
            string? keyId = root.TryGetProperty(StringTable.GetString259(), out JsonElement keyElement)
                && keyElement.ValueKind == JsonValueKind.String
                    ? keyElement.GetString()
                    : null;
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(signature))
            {
                return null;
            }

            LicenseKey? key = LicenseKey.FindKey(trustedKeys, keyId);
            if (key == null)
            {
                return null;
            }

            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key.GetKeyBytes(), out _);
            // After base64url decoding, the signature must be fixed-width r||s, not DER.
            if (!ecdsa.VerifyData(
                    Encoding.UTF8.GetBytes(body),
                    SignedLicense.DecodeBase64Url(signature),
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return null;
            }

            // Empty lines are dropped, so blank lines and a trailing newline are tolerated.
            string[] lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2
                || lines[0] != StringTable.GetString397()
                || !lines[1].StartsWith(StringTable.GetString398(), StringComparison.Ordinal))
            {
                return null;
            }

            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in lines.Skip(2))
            {
                int separator = line.LastIndexOf(':');
                // separator <= 0 rejects an empty name. For example, "a.dll:" followed by 64
                // characters passes. A single bad line rejects the whole list.
                if (separator <= 0 || line.Length - separator - 1 != 64)
                {
                    return null;
                }

                // Because LastIndexOf is used, names may contain ':'. A repeated name keeps its
                // last digest.
                entries[line.Substring(0, separator)] = line.Substring(separator + 1);
            }

            return new UpdateManifest(lines[1].Substring(StringTable.GetString398().Length), entries);
        }
        catch
        {
            return null;
        }
    }
}
