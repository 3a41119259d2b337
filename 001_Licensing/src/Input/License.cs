using Licensing;

namespace Input;

/// <summary>The licence client under the name the main program gives it.</summary>
public class License : LicenseClient
{
    public License(LicenseConfig config, string appVersion) : base(config, appVersion)
    {
    }
}
