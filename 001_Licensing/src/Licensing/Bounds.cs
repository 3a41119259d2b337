/*
 * A mutable integer rectangle stored as four edges, with width and height derived as right minus
 * left and bottom minus top, so they are zero or negative when edges coincide or are reversed.
 * Equality, hashing and deconstruction use only the four edges, never the derived sizes. ToString
 * builds its text from StringTable pieces around PrintMembers, which writes each edge and then
 * width and height. Being a struct, a setter changes only the copy it is called on.
 */
using System.Text;
using Localization;
namespace Licensing;

public struct Bounds : IEquatable<Bounds>
{
    int left;
    int top;
    int right;
    int bottom;

    public Bounds(int left, int top, int right, int bottom)
    {
        this.left = left;
        this.top = top;
        this.right = right;
        this.bottom = bottom;
    }

    public int GetLeft() => left;

    public void SetLeft(int value) => left = value;

    public int GetTop() => top;

    public void SetTop(int value) => top = value;

    public int GetRight() => right;

    public void SetRight(int value) => right = value;

    public int GetBottom() => bottom;

    public void SetBottom(int value) => bottom = value;

    /// <summary>
    /// Not clamped: left 10, right 4 gives -6, which BoundsMath's tests treat as an empty
    /// rectangle.
    /// </summary>
    public int GetWidth() => GetRight() - GetLeft();

    public int GetHeight() => GetBottom() - GetTop();

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(StringTable.GetString27());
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
        builder.Append(StringTable.GetString28());
        builder.Append(GetLeft().ToString());
        builder.Append(StringTable.GetString29());
        builder.Append(GetTop().ToString());
        builder.Append(StringTable.GetString30());
        builder.Append(GetRight().ToString());
        builder.Append(StringTable.GetString31());
        builder.Append(GetBottom().ToString());
        builder.Append(StringTable.GetString32());
        builder.Append(GetWidth().ToString());
        builder.Append(StringTable.GetString33());
        builder.Append(GetHeight().ToString());
        return true;
    }

    public static bool operator !=(Bounds left, Bounds right) => !(left == right);

    public static bool operator ==(Bounds left, Bounds right) => left.Equals(right);

    /// <summary>
    /// Each edge hash is folded in a fixed order, so rectangles with the same edges in different
    /// positions generally hash differently.
    /// </summary>
    public override int GetHashCode() =>
        ((EqualityComparer<int>.Default.GetHashCode(left) * -1521134295
            + EqualityComparer<int>.Default.GetHashCode(top)) * -1521134295
            + EqualityComparer<int>.Default.GetHashCode(right)) * -1521134295
        + EqualityComparer<int>.Default.GetHashCode(bottom);

    public override bool Equals(object? obj) => obj is Bounds other && Equals(other);

    public bool Equals(Bounds other) =>
        left == other.left && top == other.top && right == other.right && bottom == other.bottom;

    public void Deconstruct(out int left, out int top, out int right, out int bottom)
    {
        left = GetLeft();
        top = GetTop();
        right = GetRight();
        bottom = GetBottom();
    }
}
