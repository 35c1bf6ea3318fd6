/*
 * Projects one course from a start point. It returns false with the default end point when the
 * distance is not positive or the bearing text cannot be parsed, and otherwise gives the end point
 * and the canonical bearing text.
 */
using GalriNor.App.CAD.Entities;

namespace ParcelImport;

public sealed class CourseProjector
{
    private readonly BearingMath _bearingComputationService = new();

    public bool TryProject(ScPoint startPoint, string bearing, double distance, out ScPoint endPoint, out string normalizedBearing)
    {
        endPoint = default;
        normalizedBearing = string.Empty;
        if (distance <= 0 || !_bearingComputationService.TryParseBearing(bearing, out var azimuth, out normalizedBearing))
        {
            return false;
        }

        endPoint = _bearingComputationService.ProjectPoint(startPoint, azimuth, distance);
        return true;
    }
}
