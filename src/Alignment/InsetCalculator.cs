/*
 * Builds a WindowInsets triple from a platform flag, native chrome insets and optional extra
 * reservations. Chrome insets are normalized first. The reserved thickness is a per-platform
 * baseline on every side plus clamped extras. The combined thickness adds chrome and reserved per
 * side, never dropping below the baseline.
 */
using System;
using Avalonia;

namespace Alignment;

/// <summary>
/// Computes <see cref="WindowInsets"/>. All size fields are logical pixels;
/// negative or non-finite values count as zero.
/// </summary>
public static class InsetCalculator
{
    /// <summary>
    /// Builds combined insets: native chrome plus the reserved baseline.
    /// Extra fields grow <see cref="WindowInsets.CombinedInsets"/> additively.
    /// </summary>
    public static WindowInsets BuildInsets(
        bool isMacOs,
        Thickness platformInsets = default,
        double extraReservedTopPx = 0,
        double extraReservedBottomPx = 0,
        double extraShelfPx = 0,
        double extraReservedRightPx = 0,
        double extraSplitHeaderPx = 0)
    {
        // The baseline is 12 on macOS and 8 elsewhere. It is both the minimum reserved amount per
        // side and the floor for each combined side.
        var sc = isMacOs ? 12.0 : 8.0;
        var platform = NormalizeThickness(platformInsets);

        // Each extra is clamped at zero, so a negative value cannot pull a side under the
        // baseline. The bottom side stacks three extras: with isMacOs false, shelf 20 and split
        // header 10, the bottom is 8 + 20 + 10 = 38.
        var reservedUiInsets = new Thickness(
            left: sc,
            top: sc + Math.Max(0, extraReservedTopPx),
            right: sc + Math.Max(0, extraReservedRightPx),
            bottom: sc + Math.Max(0, extraReservedBottomPx) + Math.Max(0, extraShelfPx) + Math.Max(0, extraSplitHeaderPx));

        // For example, on macOS with chrome top 28 and no extras, the combined top is 28 + 12 =
        // 40.
        var combinedInsets = new Thickness(
            left: Math.Max(sc, platform.Left + reservedUiInsets.Left),
            top: Math.Max(sc, platform.Top + reservedUiInsets.Top),
            right: Math.Max(sc, platform.Right + reservedUiInsets.Right),
            bottom: Math.Max(sc, platform.Bottom + reservedUiInsets.Bottom));

        return new WindowInsets(
            platformInsets: platform,
            reservedUiInsets: reservedUiInsets,
            combinedInsets: combinedInsets);
    }

    private static Thickness NormalizeThickness(Thickness value) =>
        new(
            NormalizeThickness(value.Left),
            NormalizeThickness(value.Top),
            NormalizeThickness(value.Right),
            NormalizeThickness(value.Bottom));

    private static double NormalizeThickness(double value)
    {
        // NaN, both infinities, zero and negatives all map to 0.
        if (!double.IsFinite(value) || value <= 0)
            return 0;

        return value;
    }
}
