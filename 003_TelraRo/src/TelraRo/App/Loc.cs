namespace TelraRo.App;

/// <summary>Texts the windows share.</summary>
internal static class Loc
{
    public const string WindowTitle = "TelraRo";
}
