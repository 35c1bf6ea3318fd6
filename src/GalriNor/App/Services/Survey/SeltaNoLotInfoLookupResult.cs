/*
 * Pairs the lot information read from an entity with the sidecar row matched to it, and gives the
 * pair value equality, a readable text form, copying and deconstruction. Equality and hashing both
 * go through the type check, the lot info's default equality and the row dictionary's reference
 * identity. Two results holding separate dictionaries with equal content therefore compare
 * unequal.
 */
namespace GalriNor.App.Services.Survey;

public sealed class SeltaNoLotInfoLookupResult : System.IEquatable<SeltaNoLotInfoLookupResult>
{
    private readonly ParcelImport.LotInfoEntity xDataLotInfo;
    private readonly System.Collections.Generic.Dictionary<string, object> seltaNoDataRow;

    public SeltaNoLotInfoLookupResult(ParcelImport.LotInfoEntity XDataLotInfo, System.Collections.Generic.Dictionary<string, object> SeltaNoDataRow)
    {
        xDataLotInfo = XDataLotInfo;
        seltaNoDataRow = SeltaNoDataRow;
    }

    private System.Type EqualityContract => typeof(SeltaNoLotInfoLookupResult);

    public ParcelImport.LotInfoEntity XDataLotInfo
    {
        get => xDataLotInfo;
        init => xDataLotInfo = value;
    }

    public System.Collections.Generic.Dictionary<string, object> SeltaNoDataRow
    {
        get => seltaNoDataRow;
        init => seltaNoDataRow = value;
    }

    /// <summary>
    /// True when the lot info has a non-blank lot number or claimant, or when a row was matched.
    /// For example, a blank lot number and claimant with a row present still gives true, while
    /// blank fields and a null row give false.
    /// </summary>
    public bool HasLotInfo => !string.IsNullOrWhiteSpace(XDataLotInfo.LotNumber)
        || !string.IsNullOrWhiteSpace(XDataLotInfo.Claimant)
        || SeltaNoDataRow is not null
        ;

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(nameof(SeltaNoLotInfoLookupResult));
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
        // Throws InsufficientExecutionStackException instead of overflowing the stack when member
        // text nests too deeply.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append($"{nameof(XDataLotInfo)} = ");
        builder.Append((object)XDataLotInfo);
        builder.Append($", {nameof(SeltaNoDataRow)} = ");
        // A Dictionary prints its type name here, not its entries.
        builder.Append((object)SeltaNoDataRow);
        builder.Append($", {nameof(HasLotInfo)} = ");
        builder.Append(HasLotInfo.ToString());
        return true;
    }

    public static bool operator !=(SeltaNoLotInfoLookupResult left, SeltaNoLotInfoLookupResult right)
    {
        return !(left == right);
    }

    public static bool operator ==(SeltaNoLotInfoLookupResult left, SeltaNoLotInfoLookupResult right)
    {
        // A null left side equals only a null right side; otherwise the typed Equals deals with a
        // null right side.
        return left is null ? right is null : left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Mixes the type, lot info and row hashes with one multiplier so results equal under
        // Equals hash alike; the row adds its reference-based hash.
        return (System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<ParcelImport.LotInfoEntity>.Default.GetHashCode(xDataLotInfo)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.Dictionary<string, object>>.Default.GetHashCode(seltaNoDataRow);
    }

    public override bool Equals(object other)
    {
        // An object of another type, or null, becomes null through the as cast and so compares
        // unequal.
        return Equals(other as SeltaNoLotInfoLookupResult);
    }

    public bool Equals(SeltaNoLotInfoLookupResult other)
    {
        return ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<ParcelImport.LotInfoEntity>.Default.Equals(xDataLotInfo, other.xDataLotInfo) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.Dictionary<string, object>>.Default.Equals(seltaNoDataRow, other.seltaNoDataRow);
    }

    public SeltaNoLotInfoLookupResult Clone()
    {
        // The copy holds the same row dictionary instance as the original, so changes made through
        // either one show in both.
        return new SeltaNoLotInfoLookupResult(this);
    }

    private SeltaNoLotInfoLookupResult(SeltaNoLotInfoLookupResult other)
    {
        xDataLotInfo = other.xDataLotInfo;
        seltaNoDataRow = other.seltaNoDataRow;
    }

    public void Deconstruct(out ParcelImport.LotInfoEntity XDataLotInfo, out System.Collections.Generic.Dictionary<string, object> SeltaNoDataRow)
    {
        XDataLotInfo = this.XDataLotInfo;
        SeltaNoDataRow = this.SeltaNoDataRow;
    }
}
