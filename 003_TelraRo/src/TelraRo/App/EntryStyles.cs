using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace TelraRo.App;

/// <summary>
/// Companion to <see cref="EntryTemplates"/>: picks the Lobby style for <see cref="LobbyRow"/>
/// items and the Table style for everything else.
/// </summary>
public sealed class EntryStyles : StyleSelector
{
    public Style? Table { get; set; }
    public Style? Lobby { get; set; }

    public override Style? SelectStyle(object item, DependencyObject container)
        => item is LobbyRow ? Lobby : Table;
}
