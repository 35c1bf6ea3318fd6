/*
 * Totals the absolute areas of closed polylines that have at least three vertices, rounding each
 * area before adding it, so the result is a sum of rounded values. Every other polyline is only
 * counted as skipped.
 */
using System.Globalization;
using Collections;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services;

namespace Platform;

/// <summary>
/// Sums polygon areas, rounding each area to the requested decimal places (round-half-away-from-zero).
/// </summary>
public sealed class RoundedAreaCalculator
{
    public SumRoundedAreasResult SumRoundedAreas(IEnumerable<ScPolyline> polylines, int decimals)
    {
        // Math.Round accepts only 0 to 15 decimals, so a request outside that range is clamped
        // instead of throwing.
        decimals = Math.Clamp(decimals, 0, 15);
        double total = 0;
        int closedCount = 0;
        int skippedCount = 0;

        foreach (ScPolyline polyline in polylines)
        {
            if (!polyline.IsClosed || polyline.Vertices.Count < 3)
            {
                skippedCount++;
                continue;
            }

            double area = Math.Abs(GeometryOps.SignedArea(polyline.Vertices));
            // For example, an area of 2.5 with 0 decimals adds 3, not 2.
            total += Math.Round(area, decimals, MidpointRounding.AwayFromZero);
            closedCount++;
        }

        return new SumRoundedAreasResult(total, closedCount, skippedCount);
    }

    public string FormatRounded(double value, int decimals)
    {
        return value.ToString(CultureInfo.CurrentCulture);
    }
}
