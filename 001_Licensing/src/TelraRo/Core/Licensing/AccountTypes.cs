using System.Text.Json;
using Localization;

namespace TelraRo.Core.Licensing;

// A computer on the account, as a refused licence check lists it: its id, its name and when it was last seen.
public sealed record DeviceInfo(string Id, string Name, string LastSeen);

// One computer of the account's computer list; IsCurrent marks the one this client runs on.
public sealed record ComputerEntry(string Id, string Name, DateTimeOffset? LastSeen, bool IsCurrent);

// The account's computers, how many more may still be removed, and a notice when the list could not be read.
public sealed class ComputerListing
{
    private readonly IReadOnlyList<ComputerEntry> _computers;
    private readonly int? _maxComputers;
    private readonly string _notice;

    public ComputerListing(IReadOnlyList<ComputerEntry> computers, int? maxComputers, string notice)
    {
        _computers = computers;
        _maxComputers = maxComputers;
        _notice = notice;
    }

    public IReadOnlyList<ComputerEntry> GetComputers() => _computers;

    public int? GetMaxComputers() => _maxComputers;

    public string GetNotice() => _notice;
}

/// <summary>
/// The plan a licence reply grants: its product name, when it runs out and the server's message about it. Equal
/// replies compare equal, so an unchanged plan raises no change.
/// </summary>
public sealed record EntitlementInfo(string Name, DateTimeOffset? ExpiresAt, string? Message)
{

    /// <summary>The plan in a licence reply, or null when the reply names no product.</summary>
    public static EntitlementInfo? Parse(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty(StringTable.GetString263(), out JsonElement product) || product.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // The expiry is in Unix seconds, like the pass's own; the message is optional.
            DateTimeOffset? expiresAt = root.TryGetProperty(StringTable.GetString265(), out JsonElement expiry) && expiry.TryGetInt64(out long seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
            string? message = root.TryGetProperty(StringTable.GetString328(), out JsonElement text) && text.ValueKind == JsonValueKind.String
                ? text.GetString()
                : null;
            return new EntitlementInfo(product.GetString()!, expiresAt, message);
        }
        catch
        {
            return null;
        }
    }
}
