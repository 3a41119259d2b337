/*
 * Holds update server settings as constants and builds a LicenseConfig update source from three
 * string-table entries.
 */
using App.Strings;

namespace Input;

/// <summary>Update server settings and the update source built from them.</summary>
static class SupabaseConfig
{
    public const string SupabaseUrl = "https://your-project-ref.supabase.co";
    public const string SupabasePublishableKey = "<supabase-publishable-key>";
    public const string SigningPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAERgRNoYm4fZnG9JGev0GZL0rNyo9nc/j/pBigr4vWgZ7NpLnUxAy1U05Qr65f0YFwN4LO6zADO2ek45SMvuiT8A==";
    public const string UpdateHost = "https://telraro.example";
    /// <summary>
    /// Being a const, its value is fixed at compile time for any code that reads it.
    /// </summary>
    public const bool IsEnabled = true;

    public static Licensing.LicenseConfig CreateSource()
    {
        // Each call builds a new LicenseConfig; its three arguments come from StringTable.
        return new Licensing.LicenseConfig( StringTable.StringAt81(), StringTable.StringAt82(), StringTable.StringAt83() );
    }
}
