using System.Globalization;

namespace TelraRo.App;

/// <summary>Dates as the account screens show them, in local time and the user's culture.</summary>
internal static class DateDisplay
{
    public static string Short(DateTimeOffset when) => when.LocalDateTime.ToString("MMM d", CultureInfo.CurrentCulture);

    public static string Long(DateTimeOffset when) => Long(when.LocalDateTime);

    public static string Long(DateTime day) => day.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
}
