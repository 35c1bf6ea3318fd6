using System;
using System.Collections.Generic;
using Avalonia;

namespace Alignment;

/// <summary>
/// Center-column layout insets: native window chrome vs reserved UI offsets.
/// </summary>
public readonly struct WindowInsets : IEquatable<WindowInsets>
{
    public WindowInsets(
        Thickness platformInsets,
        Thickness reservedUiInsets,
        Thickness combinedInsets)
    {
        PlatformInsets = platformInsets;
        ReservedUiInsets = reservedUiInsets;
        CombinedInsets = combinedInsets;
    }

    /// <summary>Native system window chrome.</summary>
    public Thickness PlatformInsets { get; init; }

    /// <summary>Reserved UI baseline plus extra offsets.</summary>
    public Thickness ReservedUiInsets { get; init; }

    /// <summary>Combined layout insets for the workspace split grid (top, left, right, bottom).</summary>
    public Thickness CombinedInsets { get; init; }

    /// <summary>
    /// Builds a record-style text form from localized fragments plus the three Thickness values,
    /// closed by a single brace.
    /// </summary>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(Localization.StringTable.bjB());
        sb.Append(Localization.StringTable.BYi());
        // PrintMembers always returns true, so a space always goes before the closing brace.
        if (PrintMembers(sb))
            sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder sb)
    {
        sb.Append(Localization.StringTable.bjb());
        sb.Append(PlatformInsets.ToString());
        sb.Append(Localization.StringTable.bjC());
        sb.Append(ReservedUiInsets.ToString());
        sb.Append(Localization.StringTable.bjc());
        sb.Append(CombinedInsets.ToString());
        return true;
    }

    public static bool operator !=(WindowInsets left, WindowInsets right) => !(left == right);

    public static bool operator ==(WindowInsets left, WindowInsets right) => left.Equals(right);

    /// <summary>
    /// Combines the three hashes in the same order that Equals compares them, so equal values
    /// always produce equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        (EqualityComparer<Thickness>.Default.GetHashCode(PlatformInsets) * -1521134295
         + EqualityComparer<Thickness>.Default.GetHashCode(ReservedUiInsets)) * -1521134295
        + EqualityComparer<Thickness>.Default.GetHashCode(CombinedInsets);

    public override bool Equals(object obj) => obj is WindowInsets openFilesResult && Equals(openFilesResult);

    /// <summary>
    /// Equal only when all three Thickness values match; two instances with the same combined
    /// insets but different parts are not equal.
    /// </summary>
    public bool Equals(WindowInsets alsPackageEntry) =>
        EqualityComparer<Thickness>.Default.Equals(PlatformInsets, alsPackageEntry.PlatformInsets) &&
        EqualityComparer<Thickness>.Default.Equals(ReservedUiInsets, alsPackageEntry.ReservedUiInsets) &&
        EqualityComparer<Thickness>.Default.Equals(CombinedInsets, alsPackageEntry.CombinedInsets);

    /// <summary>
    /// Deconstruction method allows destructuring into individual parameters.
    /// </summary>
    /// <param name="PlatformInsets">Native system window chrome.</param>
    /// <param name="ReservedUiInsets">Reserved UI baseline plus extra offsets.</param>
    /// <param name="CombinedInsets">Combined layout insets for the workspace split grid (top, left, right, bottom).</param>
    public void Deconstruct(out Thickness PlatformInsets, out Thickness ReservedUiInsets, out Thickness CombinedInsets)
    {
        PlatformInsets = this.PlatformInsets;
        ReservedUiInsets = this.ReservedUiInsets;
        CombinedInsets = this.CombinedInsets;
    }
}
