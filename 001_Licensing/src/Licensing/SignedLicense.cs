/*
 * Validates signed license tokens and signed request messages against a list of ECDSA public keys.
 * Parse splits a two-segment base64url token, reads an optional key id from the first segment,
 * picks a key through LicenseKey.FindKey, checks the SHA-256 signature, then builds a
 * SignedLicense from the JSON claims. Verify rebuilds a canonical text from a timestamp, the
 * body's hash and each named part's hash, and checks a detached signature over it. Both return
 * null or false on any failure rather than throwing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;
namespace Licensing
{
    internal sealed record SignedLicense(string Id, string Name, string Email, string Product, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, string Token, DateTimeOffset? RenewAt = null)
    {
        public static SignedLicense? Parse(string token, byte[] publicKey)
        {
            // Wraps the single key with a null id, so FindKey is given a one-entry list.
            return Parse(token, [new LicenseKey(null, publicKey)]);
        }

        public static SignedLicense? Parse(string token, IReadOnlyList<LicenseKey> keys)
        {
            try
            {
                string[] parts = token.Split('.');
                // A token must have exactly two dot-separated segments; anything else is rejected
                // before decoding.
                if (parts.Length != 2)
                {
                    return null;
                }
                byte[] signature = DecodeBase64Url(parts[1]);
                string? keyId;
                using (JsonDocument header = JsonDocument.Parse(DecodeBase64Url(parts[0])))
                {
                    // The key id is null when the property is absent or is not a JSON string.
                    keyId = header.RootElement.TryGetProperty(StringTable.GetString259(), out JsonElement keyIdElement) && keyIdElement.ValueKind == JsonValueKind.String ? keyIdElement.GetString() : null;
                }
                LicenseKey key = LicenseKey.FindKey(keys, keyId);
                if (key == null)
                {
                    return null;
                }
                using ECDsa ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(key.GetKeyBytes(), out _);
                // The signature covers the ASCII text of the first segment as sent, not its
                // decoded bytes, and must be in fixed-length r||s form.
                if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    return null;
                }
                using JsonDocument payload = JsonDocument.Parse(DecodeBase64Url(parts[0]));
                JsonElement root = payload.RootElement;
                // GetProperty throws when a required claim is missing, and the catch below turns
                // that into a null result.
                string id = root.GetProperty(StringTable.GetString260()).GetString() ?? StringTable.GetString26();
                string name = root.GetProperty(StringTable.GetString261()).GetString() ?? StringTable.GetString26();
                string email = root.GetProperty(StringTable.GetString262()).GetString() ?? StringTable.GetString26();
                string product = root.GetProperty(StringTable.GetString263()).GetString() ?? StringTable.GetString26();
                DateTimeOffset issuedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty(StringTable.GetString264()).GetInt64());
                DateTimeOffset expiresAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty(StringTable.GetString265()).GetInt64());
                // The renewal time is optional: it becomes null when the property is absent or is
                // not a number.
                DateTimeOffset? renewAt = !root.TryGetProperty(StringTable.GetString266(), out JsonElement renewElement) || renewElement.ValueKind != JsonValueKind.Number ? null : DateTimeOffset.FromUnixTimeSeconds(renewElement.GetInt64());
                return new SignedLicense(id, name, email, product, issuedAt, expiresAt, token, renewAt);
            }
            catch
            {
                return null;
            }
        }

        public static bool Verify(IReadOnlyDictionary<string, byte[]> parts, string body, long timestamp, string sig, byte[] publicKey)
        {
            return Verify(parts, body, timestamp, sig, [new LicenseKey(null, publicKey)], null);
        }

        public static bool Verify(IReadOnlyDictionary<string, byte[]> parts, string body, long timestamp, string sig, IReadOnlyList<LicenseKey> keys, string? kid)
        {
            try
            {
                if (string.IsNullOrEmpty(sig))
                {
                    return false;
                }
                LicenseKey key = LicenseKey.FindKey(keys, kid);
                if (key == null)
                {
                    return false;
                }
                // The signer must build the same text: prefix, timestamp, newline, lowercase hex
                // SHA-256 of the UTF-8 body, newline.
                StringBuilder message = new StringBuilder(StringTable.GetString267()).Append(timestamp).Append('\n').Append(Sha256Hex(Encoding.UTF8.GetBytes(body))).Append('\n');
                // Ordinal sorting fixes the order regardless of dictionary enumeration, e.g. parts
                // "b" and "a" give "a:<hash>" then "b:<hash>".
                foreach (string name in parts.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    message.Append(name).Append(':').Append(Sha256Hex(parts[name])).Append('\n');
                }
                using ECDsa ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(key.GetKeyBytes(), out _);
                return ecdsa.VerifyData(Encoding.UTF8.GetBytes(message.ToString()), DecodeBase64Url(sig), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch
            {
                return false;
            }
        }

        private static string Sha256Hex(byte[] data)
        {
            // Gives a 64-character lowercase hex string, matching the case used in the signed
            // text.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
        }

        internal static byte[] DecodeBase64Url(string value)
        {
            value = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding stripped by base64url, e.g. length 10 gets two '=' and length 8
            // gets none.
            value = value.PadRight(value.Length + (4 - value.Length % 4) % 4, '=');
            return Convert.FromBase64String(value);
        }
    }
}
