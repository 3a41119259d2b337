using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace TelraRo.App;

/// <summary>
/// Picks the Lobby template for <see cref="LobbyRow"/> items and the Table template for
/// everything else.
/// </summary>
public sealed class EntryTemplates : DataTemplateSelector
{
    public DataTemplate? Table { get; set; }
    public DataTemplate? Lobby { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        => item is LobbyRow ? Lobby : Table;
}
