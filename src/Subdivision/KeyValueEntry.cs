/*
 * Holds one key and its value for listing, with value equality over type, key and value, plus a
 * readable text form, copying and deconstruction.
 */
namespace Subdivision;

public sealed class KeyValueEntry : System.IEquatable<KeyValueEntry>
{
    private readonly string entryKey;
    private readonly object entryValue;

    public KeyValueEntry(string Key, object Value)
    {
        entryKey = Key;
        entryValue = Value;
    }

    private System.Type EqualityContract => typeof(KeyValueEntry);

    public string Key
    {
        get => entryKey;
        init => entryKey = value;
    }

    public object Value
    {
        get => entryValue;
        init => entryValue = value;
    }

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(nameof(KeyValueEntry));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append($"{nameof(Key)} = ");
        builder.Append((object)Key);
        builder.Append($", {nameof(Value)} = ");
        // Appending a null Value adds nothing, so the text then ends in "Value =  }".
        builder.Append(Value);
        return true;
    }

    public static bool operator !=(KeyValueEntry left, KeyValueEntry right)
    {
        return !(left == right);
    }

    public static bool operator ==(KeyValueEntry left, KeyValueEntry right)
    {
        // A null left side equals only a null right side; otherwise the typed Equals deals with a
        // null right side.
        return left is null ? right is null : left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Mixes the type, key and value hashes so entries equal under Equals hash alike.
        return (System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(entryKey)) * -1521134295 + System.Collections.Generic.EqualityComparer<object>.Default.GetHashCode(entryValue);
    }

    public override bool Equals(object other)
    {
        // An object of another type becomes null through the as cast and so compares unequal.
        return Equals(other as KeyValueEntry);
    }

    public bool Equals(KeyValueEntry other)
    {
        // Keys compare ordinally with case, so "Lot" and "lot" differ. Values compare through
        // object.Equals, so boxed numbers match by value but dictionaries match only by reference.
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<string>.Default.Equals(entryKey, other.entryKey) && System.Collections.Generic.EqualityComparer<object>.Default.Equals(entryValue, other.entryValue);
    }

    public KeyValueEntry Clone()
    {
        // The copy holds the same Value object, so a mutable value is shared rather than
        // duplicated.
        return new KeyValueEntry(this);
    }

    private KeyValueEntry(KeyValueEntry other)
    {
        entryKey = other.entryKey;
        entryValue = other.entryValue;
    }

    public void Deconstruct(out string Key, out object Value)
    {
        Key = this.Key;
        Value = this.Value;
    }
}
