/*
 * Holds one table's display state for a bound list. The Key is fixed at construction, and the text
 * fields start from a StringTable default. The Hands, Errors and overlay-flag setters also
 * announce a second, derived property name. HudOn is true when any of the three overlay flags is
 * set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using App.Strings;

namespace TelraRo.App
{
/// <summary>One row of the tables list.</summary>
public sealed class TableRow : INotifyPropertyChanged
{
    private int _hands;
    private int _errors;
    private bool _rngOn;
    private bool _potOddsOn;
    private bool _sprOn;
    private string _name = StringTable.StringAt1();
    private string _game = StringTable.StringAt1();
    private string _stakes = StringTable.StringAt1();
    private string _status = StringTable.StringAt1();
    private string _lobby = StringTable.StringAt1();

    public string Key { get; }
    public TableRow(string key) => Key = key;

    /// <summary>
    /// Restored raises no change notification.
    /// </summary>
    public bool Restored { get; set; }

    public string Name  { get => _name; set => Set(ref _name, value, StringTable.StringAt198()); }
    /// <summary>
    /// The second notification is raised even when the value did not change, so the derived text is
    /// always re-read.
    /// </summary>
    public int Hands   { get => _hands; set { Set(ref _hands, value, StringTable.StringAt203()); Notify(StringTable.StringAt204()); } }
    public int Errors  { get => _errors; set { Set(ref _errors, value, StringTable.StringAt205()); Notify(StringTable.StringAt206()); } }
    /// <summary>
    /// One hand uses the singular string; any other count, for example 0 or 3, is the number
    /// followed by a suffix.
    /// </summary>
    public string HandsText  => _hands  != 1 ? _hands  + StringTable.StringAt151() : StringTable.StringAt207();
    public string ErrorsText => _errors != 1 ? _errors + StringTable.StringAt153() : StringTable.StringAt208();
    public string Lobby  { get => _lobby; set => Set(ref _lobby, value, StringTable.StringAt199()); }
    public string Game  { get => _game; set => Set(ref _game, value, StringTable.StringAt200()); }
    public string Stakes { get => _stakes; set => Set(ref _stakes, value, StringTable.StringAt201()); }
    public string Status { get => _status; set => Set(ref _status, value, StringTable.StringAt202()); }
    /// <summary>
    /// All three flags notify the same second name, so the bound HudOn state is re-read whenever
    /// any of them is set.
    /// </summary>
    public bool RngOn    { get => _rngOn; set { Set(ref _rngOn, value, StringTable.StringAt209()); Notify(StringTable.StringAt210()); } }
    public bool PotOddsOn{ get => _potOddsOn; set { Set(ref _potOddsOn, value, StringTable.StringAt211()); Notify(StringTable.StringAt210()); } }
    public bool SprOn    { get => _sprOn; set { Set(ref _sprOn, value, StringTable.StringAt212()); Notify(StringTable.StringAt210()); } }
    public bool HudOn    => _rngOn || _potOddsOn || _sprOn;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    /// <summary>
    /// Set uses the default equality comparer, so assigning the current value raises nothing.
    /// </summary>
    private void Set<T>(ref T field, T value, string name)
    { if (!EqualityComparer<T>.Default.Equals(field, value)) { field = value;
                            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); } }
}
}
