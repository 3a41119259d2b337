/*
 * A mutable class pairing a FeedState with an optional label, with value equality over the exact
 * runtime type, the state and the label. Clone goes through the private copy constructor, so the
 * copy shares the same label string. Because both fields feed the hash and have setters, changing
 * an entry after adding it to a hashed collection leaves it under its old hash.
 */
using System.Runtime.CompilerServices;
using System.Text;
using TelraRo.Core.Tables;
using Localization;
namespace Licensing;

public sealed class FeedEntry : IEquatable<FeedEntry>
{
    FeedState state;
    string? label;

    public FeedEntry(FeedState state, string? label = null)
    {
        this.state = state;
        this.label = label;
    }

    FeedEntry(FeedEntry original)
    {
        state = original.state;
        label = original.label;
    }

    Type EqualityContract => typeof(FeedEntry);

    public FeedState GetState() => state;

    public void SetState(FeedState value) => state = value;

    public string? GetLabel() => label;

    public void SetLabel(string? value) => label = value;

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(StringTable.GetString18());
        builder.Append(StringTable.GetString19());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, before
        // any member is formatted.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.GetString20());
        builder.Append(GetState().ToString());
        builder.Append(StringTable.GetString21());
        // A null label appends nothing.
        builder.Append((object?)GetLabel());
        return true;
    }

    public static bool operator !=(FeedEntry? left, FeedEntry? right) => !(left == right);

    /// <summary>
    /// Two nulls are equal through ReferenceEquals; a null left side with a non-null right side is
    /// unequal.
    /// </summary>
    public static bool operator ==(FeedEntry? left, FeedEntry? right) =>
        ReferenceEquals(left, right) || left is not null && left.Equals(right);

    public override int GetHashCode() =>
        (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
            + EqualityComparer<FeedState>.Default.GetHashCode(state)) * -1521134295
        + EqualityComparer<string?>.Default.GetHashCode(label!);

    /// <summary>
    /// Any object that is not a FeedEntry casts to null and compares unequal.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as FeedEntry);

    public bool Equals(FeedEntry? other) =>
        ReferenceEquals(this, other)
        || other is not null
            && EqualityContract == other.EqualityContract
            && EqualityComparer<FeedState>.Default.Equals(state, other.state)
            && EqualityComparer<string?>.Default.Equals(label, other.label);

    public FeedEntry Clone() => new(this);

    public void Deconstruct(out FeedState state, out string? label)
    {
        state = GetState();
        label = GetLabel();
    }
}
