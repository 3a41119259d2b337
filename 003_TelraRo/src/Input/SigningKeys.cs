/*
 * Supplies signing key material: a constant key string, and a loader that parses a string-table
 * entry into a read-only list of license keys.
 */
using TelraRo.Core;

#nullable disable

namespace Input
{
    internal static class SigningKeys
    {
        public const string PublicKeyData = "u1=MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4rdoUdWkcIGH7VBxY7VIiSiVpCjsqbCh6U0N8kDS+LVWe13gUTeu0+3O4A2H5OxAnx1wF2U6QiGzmleFg9h2OA==";

        /// <summary>
        /// Parses the string again on every call, since nothing here caches the result.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<Licensing.LicenseKey> LoadKeys()
        {
            return Licensing.LicenseKey.ParseList(App.Strings.StringTable.StringAt404());
        }
    }
}
