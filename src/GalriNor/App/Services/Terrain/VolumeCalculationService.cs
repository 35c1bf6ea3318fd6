/*
 * Estimates cut and fill volumes between an original and a resulting set of cross-sections.
 * Sections are paired by list index, and each pair yields a cut area and a fill area. The areas
 * are ordered by the original section's station and summed between neighboring stations under
 * three methods. Cut is where the result lies below the original; fill is where it lies above.
 */
using GalriNor.App.Models;

namespace GalriNor.App.Services.Terrain;

public sealed class VolumeCalculationService
{
    public Dictionary<VolumeComputationMethod, VolumeTotals> ComputeCutFillTotals(IReadOnlyList<SectionProfile> originalSections, IReadOnlyList<SectionProfile> resultSections)
    {
        var totals = new Dictionary<VolumeComputationMethod, VolumeTotals>
        {
            [VolumeComputationMethod.First] = new VolumeTotals(),
            [VolumeComputationMethod.FirstAlt] = new VolumeTotals(),
            [VolumeComputationMethod.Second] = new VolumeTotals()
        };

        // Sections beyond the shorter list are ignored; with fewer than two pairs all three totals
        // stay zero.
        var pairedCount = Math.Min(originalSections.Count, resultSections.Count);
        if (pairedCount < 2)
        {
            return totals;
        }

        var slices = new List<(double Station, double CutArea, double FillArea)>();
        for (var index = 0; index < pairedCount; index++)
        {
            var (cutArea, fillArea) = ComputeSectionAreas(originalSections[index], resultSections[index]);
            slices.Add((originalSections[index].Station, cutArea, fillArea));
        }

        // Stations come only from the original sections. Equal stations give zero length and are
        // skipped below.
        slices = slices.OrderBy(slice => slice.Station).ToList();

        for (var index = 0; index < slices.Count - 1; index++)
        {
            var length = Math.Abs(slices[index + 1].Station - slices[index].Station);
            if (length <= 1e-9)
            {
                continue;
            }

            // Average end area; for example, cut areas 10 and 20 over length 5 give 75.
            totals[VolumeComputationMethod.First].Cut += (slices[index].CutArea + slices[index + 1].CutArea) * 0.5 * length;
            totals[VolumeComputationMethod.First].Fill += (slices[index].FillArea + slices[index + 1].FillArea) * 0.5 * length;

            var avgCut = (slices[index].CutArea + slices[index + 1].CutArea) * 0.5;
            var avgFill = (slices[index].FillArea + slices[index + 1].FillArea) * 0.5;
            // The middle area is the mean of the two end areas, so this sum equals the First
            // total. The same example gives (5/6)(10 + 60 + 20) = 75.
            totals[VolumeComputationMethod.FirstAlt].Cut += (length / 6.0) * (slices[index].CutArea + 4.0 * avgCut + slices[index + 1].CutArea);
            totals[VolumeComputationMethod.FirstAlt].Fill += (length / 6.0) * (slices[index].FillArea + 4.0 * avgFill + slices[index + 1].FillArea);

            // Uses only the earlier station's area; the same example gives 10 × 5 = 50.
            totals[VolumeComputationMethod.Second].Cut += slices[index].CutArea * length;
            totals[VolumeComputationMethod.Second].Fill += slices[index].FillArea * length;
        }

        return totals;
    }

    /// <summary>
    /// Samples the result profile at each original breakpoint and integrates the elevation
    /// difference with trapezoids. Result breakpoints lying between original ones do not
    /// contribute. A segment whose difference changes sign adds to both sums; for example, deltas
    /// -2 and +2 over width 4 give cut 4 and fill 4.
    /// </summary>
    private static (double CutArea, double FillArea) ComputeSectionAreas(SectionProfile original, SectionProfile resulted)
    {
        double cut = 0;
        double fill = 0;
        if (original.Points.Count < 2 || resulted.Points.Count < 2)
        {
            return (cut, fill);
        }

        for (var index = 0; index < original.Points.Count - 1; index++)
        {
            var left = original.Points[index];
            var right = original.Points[index + 1];
            // Segments of zero or negative width are skipped, so only original points in ascending
            // distance produce area.
            var width = right.Distance - left.Distance;
            if (width <= 1e-9)
            {
                continue;
            }

            var leftResultElevation = InterpolateResultElevation(resulted.Points, left.Distance, left.Elevation);
            var rightResultElevation = InterpolateResultElevation(resulted.Points, right.Distance, right.Elevation);
            var leftDelta = leftResultElevation - left.Elevation;
            var rightDelta = rightResultElevation - right.Elevation;

            cut += ((Math.Max(-leftDelta, 0) + Math.Max(-rightDelta, 0)) * 0.5) * width;
            fill += ((Math.Max(leftDelta, 0) + Math.Max(rightDelta, 0)) * 0.5) * width;
        }

        return (cut, fill);
    }

    /// <summary>
    /// Interpolates linearly between result points taken in ascending distance; for example, (0,10)
    /// and (10,20) give 14 at distance 4. Outside the result's range the fallback, which is the
    /// original elevation, is returned, making the difference zero there.
    /// </summary>
    private static double InterpolateResultElevation(IReadOnlyList<SectionPoint> resultPoints, double distance, double fallback)
    {
        if (resultPoints.Count == 0)
        {
            return fallback;
        }

        if (distance < resultPoints[0].Distance || distance > resultPoints[^1].Distance)
        {
            return fallback;
        }

        for (var index = 0; index < resultPoints.Count - 1; index++)
        {
            var left = resultPoints[index];
            var right = resultPoints[index + 1];
            if (distance < left.Distance || distance > right.Distance)
            {
                continue;
            }

            var span = right.Distance - left.Distance;
            if (Math.Abs(span) < 1e-9)
            {
                return left.Elevation;
            }

            var ratio = (distance - left.Distance) / span;
            return left.Elevation + (right.Elevation - left.Elevation) * ratio;
        }

        return fallback;
    }
}
