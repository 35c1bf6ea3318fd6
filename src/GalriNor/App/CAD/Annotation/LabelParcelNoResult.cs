/*
 * Carries the number of parcel and area labels produced and gives them value semantics. Equality
 * and hashing use only the two counts plus a fixed type contract. ToString wraps the PrintMembers
 * text in an opening fragment and a closing brace. Clone copies through a private constructor, and
 * Deconstruct lets callers unpack the counts as a tuple.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalriNor.App.CAD.Annotation;

public sealed class LabelParcelNoResult : IEquatable<LabelParcelNoResult>
{
    public LabelParcelNoResult(int parcelLabelCount, int areaLabelCount)
    {
        ParcelLabelCount = parcelLabelCount;
        AreaLabelCount = areaLabelCount;
    }

    /// <summary>
    /// Because the class is sealed, this is always the same type; it is still compared in Equals
    /// and mixed into the hash.
    /// </summary>
    private Type EqualityContract => typeof(LabelParcelNoResult);

    public int ParcelLabelCount { get; init; }

    public int AreaLabelCount { get; init; }

    /// <summary>
    /// Derived on each read and excluded from equality; for example, counts 3 and 2 give 5.
    /// </summary>
    public int TotalCount => ParcelLabelCount + AreaLabelCount;

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(global::Localization.StringTable.dhB());
        sb.Append(global::Localization.StringTable.BYi());

        // PrintMembers always returns true, so a space always precedes the closing brace.
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing when little stack
        // remains.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(global::Localization.StringTable.dhb());
        // These int conversions use the current culture, unlike the invariant formatting in
        // ToAttributes.
        builder.Append(ParcelLabelCount.ToString());
        builder.Append(global::Localization.StringTable.dhC());
        builder.Append(AreaLabelCount.ToString());
        builder.Append(global::Localization.StringTable.CachedText12545());
        builder.Append(TotalCount.ToString());
        return true;
    }

    public static bool operator !=(LabelParcelNoResult left, LabelParcelNoResult right) => !(left == right);

    public static bool operator ==(LabelParcelNoResult left, LabelParcelNoResult right)
    {
        // Two nulls compare equal, and a null left operand against a non-null right operand gives
        // false without calling Equals.
        return ReferenceEquals(left, right) || left is not null && left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Multiplies the running hash by a constant before adding each field's hash, so swapping
        // the two counts generally changes the hash.
        return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(ParcelLabelCount)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(AreaLabelCount);
    }

    public override bool Equals(object? obj) => Equals(obj as LabelParcelNoResult);

    public bool Equals(LabelParcelNoResult? other)
    {
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(ParcelLabelCount, other.ParcelLabelCount) && EqualityComparer<int>.Default.Equals(AreaLabelCount, other.AreaLabelCount);
    }

    public LabelParcelNoResult Clone() => new(this);

    private LabelParcelNoResult(LabelParcelNoResult original)
    {
        ParcelLabelCount = original.ParcelLabelCount;
        AreaLabelCount = original.AreaLabelCount;
    }

    public void Deconstruct(out int parcelLabelCount, out int areaLabelCount)
    {
        parcelLabelCount = ParcelLabelCount;
        areaLabelCount = AreaLabelCount;
    }
}
