/*
 * Holds one lobby's display state for a bound list. The slot number is fixed at construction. The
 * name and table-count setters go through Set, which raises PropertyChanged only when the new
 * value differs.
 */
using System.Collections.Generic;
using System.ComponentModel;
using App.Strings;

namespace TelraRo.App;

/// <summary>
/// One row of the lobbies list.
/// </summary>
public sealed class LobbyRow : INotifyPropertyChanged
{
    private string _name = StringTable.StringAt1();
    private int _tables;

    public int Slot { get; }
    public LobbyRow(int slot) => Slot = slot;

    public string Name   { get => _name; set => Set(ref _name, value, StringTable.StringAt198()); }
    public int Tables { get => _tables; set => Set(ref _tables, value, StringTable.StringAt213()); }                  // open tables in this lobby

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Set compares values with the default equality comparer, so assigning Tables = 3 twice raises
    /// a single event.
    /// </summary>
    private void Set<T>(ref T field, T value, string name)
    { if (!EqualityComparer<T>.Default.Equals(field, value)) { field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); } }
}
