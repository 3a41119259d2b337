namespace TelraRo.App.Overlay;

/// <summary>
/// Chips per unit of money: the feed counts amounts in chips (hundredths), and the tracking turns
/// them into money by this divisor before hands and snapshots reach the overlays.
/// </summary>
internal static class Divisor
{
    public const decimal ChipsPerUnit = 100m;
}
