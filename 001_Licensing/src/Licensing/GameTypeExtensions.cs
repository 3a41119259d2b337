/*
 * Extension methods on GameType that map each variant to a hole-card count and to display strings
 * taken from StringTable. GetGameLabel builds on GetGameName and adds one more fragment when
 * runItTwice is set.
 */
using TelraRo.Core.Model;
using Localization;

namespace Licensing;

public static class GameTypeExtensions
{
    /// <summary>
    /// Any value other than the three named variants, GameType.None included, falls to the default
    /// arm and reports 6 hole cards.
    /// </summary>
    public static int HoleCardCount(this GameType gameType) => gameType switch
    {
        GameType.Holdem => 2,
        GameType.Omaha4 => 4,
        GameType.Omaha5 => 5,
        _ => 6
    };

    public static bool IsNotNone(this GameType gameType) => gameType != GameType.None;

    public static string GetGameName(this GameType gameType) => gameType switch
    {
        GameType.Holdem => StringTable.GetString200(),
        GameType.Omaha4 => StringTable.GetString201(),
        GameType.Omaha5 => StringTable.GetString202(),
        _ => StringTable.GetString203()
    };

    public static string GetGameLabel(this GameType gameType, bool runItTwice)
    {
        if (!runItTwice)
            return GetGameName(gameType);
        return GetGameName(gameType) + StringTable.GetString204();
    }
}
