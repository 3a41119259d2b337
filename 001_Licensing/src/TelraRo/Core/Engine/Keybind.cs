namespace TelraRo.Core.Engine;

public sealed class Keybind
{
    public const int Ctrl = 1;
    public const int Alt = 2;
    public const int Shift = 4;

    /// <summary>
    /// These share numbers with the modifier flags (MouseMiddle and Shift are both 4). They are
    /// only meaningful in Vk, never in Mods.
    /// </summary>
    public const int MouseMiddle = 4;  // VK_MBUTTON
    public const int MouseBack = 5;    // VK_XBUTTON1
    public const int MouseForward = 6; // VK_XBUTTON2

    /// <summary>True when <paramref name="vk"/> is one of the mouse pseudo-codes.</summary>
    public static bool IsMouseButton(int vk) => vk is MouseMiddle or MouseBack or MouseForward;

    /// <summary>Maps a WM_XBUTTON wParam (1 = back, 2 = forward) to the pseudo-code, 0 when unknown.</summary>
    public static int FromXButton(int xButton) => xButton switch
    {
        1 => MouseBack,
        2 => MouseForward,
        _ => 0,
    };

    /// <summary>Display label for a mouse pseudo-code, or null when <paramref name="vk"/> is ordinary.</summary>
    public static string? MouseButtonName(int vk) => vk switch
    {
        MouseMiddle => "Middle",
        MouseBack => "Side1",
        MouseForward => "Side2",
        _ => null,
    };

    public string Name { get; set; } = "";
    public int Vk { get; set; }     // 0 when unbound
    public int Mods { get; set; }   // Ctrl/Alt/Shift flags
    public bool HasSpot { get; set; }
    public double X { get; set; }
    public double Y { get; set; }

    public bool IsBound => Vk != 0;
    /// <summary>
    /// A binding is usable only when it has both a key and a spot to act on.
    /// </summary>
    public bool IsReady => IsBound && HasSpot;

    /// <summary>Ordered modifier prefix for a binding's display label.</summary>
    public static string ModsPrefix(int mods) =>
        ((mods & Ctrl) != 0 ? "Ctrl+" : "") +
        ((mods & Alt) != 0 ? "Alt+" : "") +
        ((mods & Shift) != 0 ? "Shift+" : "");

    public static List<Keybind> Defaults() => new()
    {
        new Keybind(),
    };
}
