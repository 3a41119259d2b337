/*
 * A pair of flags read by BoundsMath.FindLastMarked, where a marked entry records a candidate
 * index and an unmarked stop entry ends the scan. Equality and hashing cover both flags. Being a
 * struct, a setter changes only the copy it is called on.
 */
using System.Text;
using Localization;
namespace Licensing;

public struct Toggles : IEquatable<Toggles>
{
    bool marked;
    bool stop;

    public Toggles(bool marked, bool stop)
    {
        this.marked = marked;
        this.stop = stop;
    }

    public bool GetMarked() => marked;

    public void SetMarked(bool value) => marked = value;

    public bool GetStop() => stop;

    public void SetStop(bool value) => stop = value;

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(StringTable.GetString34());
        builder.Append(StringTable.GetString19());
        // PrintMembers always returns true, so a space always comes before the closing brace.
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    bool PrintMembers(StringBuilder builder)
    {
        builder.Append(StringTable.GetString35());
        builder.Append(GetMarked().ToString());
        builder.Append(StringTable.GetString36());
        builder.Append(GetStop().ToString());
        return true;
    }

    public static bool operator !=(Toggles left, Toggles right) => !(left == right);

    public static bool operator ==(Toggles left, Toggles right) => left.Equals(right);

    /// <summary>
    /// The first flag is multiplied before the second is added, so (true, false) and (false, true)
    /// hash differently.
    /// </summary>
    public override int GetHashCode() =>
        EqualityComparer<bool>.Default.GetHashCode(marked) * -1521134295
        + EqualityComparer<bool>.Default.GetHashCode(stop);

    public override bool Equals(object? obj) => obj is Toggles other && Equals(other);

    /// <summary>
    /// Both flags must match, so a marked entry and a marked stop entry are unequal.
    /// </summary>
    public bool Equals(Toggles other) => marked == other.marked && stop == other.stop;

    public void Deconstruct(out bool marked, out bool stop)
    {
        marked = GetMarked();
        stop = GetStop();
    }
}
