using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Localization;

namespace Licensing;

/// <summary>
/// One trusted signing key: its id, and the public key bytes we verify signatures against.
/// </summary>
public sealed record LicenseKey
{
    private byte[] _keyBytes;

    /// <summary>Creates a key from its id (which may be absent) and its bytes.</summary>
    public LicenseKey(string Kid, byte[] keyBytes)
    {
        this.Kid = Kid;
        _keyBytes = keyBytes;
    }

    /// <summary>The key's id, or <c>null</c> for a key listed without one.</summary>
    public string Kid { get; init; }

    /// <summary>The public key bytes.</summary>
    public byte[] GetKeyBytes()
    {
        return _keyBytes;
    }

    /// <summary>Replaces the public key bytes.</summary>
    public void SetKeyBytes(byte[] keyBytes)
    {
        _keyBytes = keyBytes;
    }

    /// <summary>Splits the key into its id and bytes.</summary>
    public void Deconstruct(out string Kid, out byte[] keyBytes)
    {
        Kid = this.Kid;
        keyBytes = GetKeyBytes();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(StringTable.GetString257());
        builder.Append(Kid);
        builder.Append(StringTable.GetString258());
        // The array is appended as an object, so the printed record shows its type name and not
        // the key bytes.
        builder.Append((object)_keyBytes);
        return true;
    }

    /// <summary>
    /// The keyring, parsed from its setting, or from the built-in value when there is none.
    ///
    /// <para>
    /// The format is <c>kid=base64,kid=base64</c>; the separators are commas, semicolons or whitespace. An entry without
    /// an id of 1-32 characters is read whole as base64 with no id, and an entry whose base64 will not parse is skipped
    /// quietly.
    /// </para>
    /// </summary>
    public static IReadOnlyList<LicenseKey> ParseList(string? raw)
    {
        var keys = new List<LicenseKey>();
        // A null setting uses the built-in value. An empty or all-separator string yields an empty
        // list.
        foreach (string pair in (raw ?? StringTable.GetString26()).Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            int separator = pair.IndexOf('=');
            // An id needs '=' at index 1 through 32. With no '=', or one at index 0 or past 32,
            // the whole entry is decoded without an id.
            string? kid = separator is > 0 and <= 32 ? pair[..separator] : null;
            try
            {
                keys.Add(new LicenseKey(kid!, Convert.FromBase64String(kid is null ? pair : pair[(separator + 1)..])));
            }
            catch (FormatException)
            {
            }
        }

        return keys;
    }

    /// <summary>
    /// The key we should verify a signed envelope with: the first key when the envelope names no <c>kid</c>; otherwise
    /// the key with that <c>kid</c>, or failing that the first key listed without an id.
    /// </summary>
    public static LicenseKey? FindKey(IReadOnlyList<LicenseKey> keys, string? kid)
    {
        if (string.IsNullOrEmpty(kid))
        {
            // An empty list gives null here.
            return keys.FirstOrDefault();
        }

        LicenseKey? known = keys.FirstOrDefault(k => k.Kid == kid);
        // A named kid that is not listed falls back to the first key without an id, or null if
        // none exists.
        return known ?? keys.FirstOrDefault(k => k.Kid == null);
    }
}
