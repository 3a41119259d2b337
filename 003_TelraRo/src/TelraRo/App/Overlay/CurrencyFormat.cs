using System.Globalization;

namespace TelraRo.App.Overlay;

/// <summary>Money as the session figures show it: signed, with the chosen currency symbol and cents.</summary>
internal static class CurrencyFormat
{
    /// <summary>The symbol from the settings; the main window keeps it current.</summary>
    public static string Symbol { get; set; } = "";

    /// <summary>True when the amount shows as zero, i.e. is neither a win nor a loss.</summary>
    public static bool IsZero(decimal amount) => Math.Round(amount, 2) == 0;

    /// <summary>"+$12.50", "-$3.00" or "$0.00".</summary>
    public static string Format(decimal amount)
    {
        string sign = IsZero(amount) ? "" : amount > 0 ? "+" : "-";
        return sign + Symbol + Math.Abs(amount).ToString("#,0.00", CultureInfo.InvariantCulture);
    }
}
