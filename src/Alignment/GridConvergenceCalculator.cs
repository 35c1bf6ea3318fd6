/*
 * Finds the meridian convergence at a drawing point and the rotation to apply for it. The zone
 * comes from ZoneCatalog. The point's latitude and longitude come from one of two sources: a
 * linear offset from a surveyed tie point when the drawing coordinate system matches one
 * particular string, otherwise the inverse transverse Mercator projection. The standard formula γ
 * = atan(tan Δλ · sin φ) is then applied to the longitude difference from the zone's central
 * meridian. The settings' rotation direction decides whether the applied rotation equals γ or its
 * negation.
 */
using System;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace Alignment;

internal sealed class GridConvergenceCalculator
{
    /// <summary>
    /// Both axes use strict inequalities, so a point exactly on an edge, such as X = 100000, counts
    /// as outside.
    /// </summary>
    public static bool IsWithinUtmBounds(ScPoint point)
    {
        return point.PreciseX > 100000.0 && point.PreciseX < 2000000.0
            && point.PreciseY > 0.0 && point.PreciseY < 3000000.0;
    }

    private readonly TransverseMercatorProjector projector = new();
    public ApmGridConvergenceResult Calculate(ApmGridConvergenceSettings settings, ScPoint point)
    {
        // An unknown zone name does not fail; FindZone returns the catalog's last zone instead.
        var zone = ZoneCatalog.FindZone(settings.Zone);
        var tiePointUtm = settings.DrawingCoordinateSystem.Equals(StringTable.ZD(), StringComparison.OrdinalIgnoreCase)
            ? FromMetersPerSecondTiePoint(settings, point)
            : projector.ToGeographic(point.PreciseX, point.PreciseY, zone);
        var latitudeRad = tiePointUtm.LatitudeDeg * Math.PI / 180.0;
        // Example: 2° east of the central meridian at latitude 30°, tan(2°) = 0.03492, times sin
        // 30° = 0.5, gives 0.01746, so γ ≈ 0.01746 rad ≈ 1.0°. Points east of the meridian give
        // positive γ in the northern hemisphere.
        var convergenceRad = Math.Atan(Math.Tan((tiePointUtm.LongitudeDeg - zone.CentralMeridianDeg) * Math.PI / 180.0) * Math.Sin(latitudeRad));
        // Any value that does not match the first direction string is replaced by the second, so
        // the result always holds one of exactly two values.
        var rotationDirection = settings.RotationDirection.Equals(StringTable.bod(), StringComparison.OrdinalIgnoreCase)
            ? StringTable.bod()
            : StringTable.bol();
        var appliedRotationRad = rotationDirection.Equals(StringTable.bod(), StringComparison.OrdinalIgnoreCase)
            ? convergenceRad
            : -convergenceRad;
        return new ApmGridConvergenceResult
        {
            LatitudeUsedDeg = tiePointUtm.LatitudeDeg,
            LongitudeUsedDeg = tiePointUtm.LongitudeDeg,
            ConvergenceRad = convergenceRad,
            ConvergenceDeg = convergenceRad * 180.0 / Math.PI,
            AppliedRotationRad = appliedRotationRad,
            AppliedRotationDeg = appliedRotationRad * 180.0 / Math.PI,
            RotationDirection = rotationDirection,
            DrawingCoordinateSystem = settings.DrawingCoordinateSystem,
            TargetCoordinateSystem = settings.TargetCoordinateSystem,
            Zone = zone.ZoneName
        };
    }

    /// <summary>
    /// Converts the point's offset from the tie point's northing and easting into arc-seconds using
    /// the metres-per-second scales. Example: a point 3087 m north of the tie northing at 30.87 m/s
    /// is 100 s north, which adds 100 / 3600 ≈ 0.02778° to the tie latitude.
    /// </summary>
    private static GeoCoordinate FromMetersPerSecondTiePoint(ApmGridConvergenceSettings settings, ScPoint point)
    {
        // Both scales are divisors below, so values within 1e-9 of zero are rejected before any
        // division happens.
        if (Math.Abs(settings.MetersPerSecondLatitude) < 1e-9)
            throw new InvalidOperationException(StringTable.boM());

        if (Math.Abs(settings.MetersPerSecondLongitude) < 1e-9)
            throw new InvalidOperationException(StringTable.bom());

        var latitudeOffsetSec = (point.PreciseY - settings.TiePointNorthing) / settings.MetersPerSecondLatitude;
        var longitudeOffsetSec = (point.PreciseX - settings.TiePointEasting) / settings.MetersPerSecondLongitude;
        return new GeoCoordinate(
            LatitudeDeg: settings.TiePointLatitudeDeg + latitudeOffsetSec / 3600.0,
            LongitudeDeg: settings.TiePointLongitudeDeg + longitudeOffsetSec / 3600.0);
    }
}
