/*
 * Converts projected easting and northing to geodetic latitude and longitude with a series-form
 * inverse transverse Mercator on the ellipsoid fixed by the two constants. ToGeographic first
 * normalises the input by the zone's false origin, scale factor and rectifying radius. It then
 * subtracts three harmonic series terms to reach the foot-point values, which give the longitude
 * offset and the tangent of conformal latitude. ApproximateTrmLatitude turns that tangent into the
 * tangent of geodetic latitude by Newton iteration. The class holds no state besides constants, so
 * one instance can serve any number of calls.
 */
using System;

namespace Alignment;

internal sealed class TransverseMercatorProjector
{
    /// <summary>
    /// Equatorial radius in metres and inverse flattening; everything else in ToGeographic is
    /// derived from these two.
    /// </summary>
    private const double SemiMajorAxis = 6378206.4;
    private const double InverseFlattening = 294.9786982;

    public GeoCoordinate ToGeographic(double easting, double northing, TransverseMercatorZone zone)
    {
        var flattening = 1.0 / InverseFlattening;
        var polarRadiusEm = SemiMajorAxis * (1.0 - flattening);
        // Gives the same value as sqrt(2f − f²), computed here from the axis ratio.
        var ecc = Math.Sqrt(1.0 - Math.Pow(polarRadiusEm / SemiMajorAxis, 2.0));
        // Third flattening n; every series below is a power series in this small number.
        var n = (SemiMajorAxis - polarRadiusEm) / (SemiMajorAxis + polarRadiusEm);
        // Rectifying radius A, the meridian length scaled to a circle, expanded up to n^10.
        var rectifyingRadius = SemiMajorAxis / (1.0 + n) * (1.0
            + 0.25 * Math.Pow(n, 2)
            + 0.015625 * Math.Pow(n, 4)
            + 0.00390625 * Math.Pow(n, 6)
            + 0.00152587890625 * Math.Pow(n, 8)
            + 0.0007476806640625 * Math.Pow(n, 10));
        // Removing the false offsets and dividing by k0·A, then adding the rectifying latitude of
        // the origin (its meridian arc over A), gives the dimensionless ξ and η that the series
        // expects.
        var originLatitudeRad = zone.LatitudeOfOriginDeg * Math.PI / 180.0;
        // For every zone in ZoneCatalog the origin latitude is 0, so all the sine terms vanish and
        // ξ reduces to the false-northing-free northing divided by k0·A.
        var adjustedNorthing = (northing - zone.FalseNorthing) / (zone.ScaleFactor * rectifyingRadius) + originLatitudeRad
            - (1.5 * n - 0.5625 * Math.Pow(n, 3)) * Math.Sin(2.0 * originLatitudeRad)
            + (0.9375 * Math.Pow(n, 2) - 0.46875 * Math.Pow(n, 4)) * Math.Sin(4.0 * originLatitudeRad)
            - 0.729166666666666667 * Math.Pow(n, 3) * Math.Sin(6.0 * originLatitudeRad)
            + 0.615234375 * Math.Pow(n, 4) * Math.Sin(8.0 * originLatitudeRad);
        // η has no origin term; the central meridian is added back only when the final longitude
        // is formed.
        var adjustedEasting = (easting - zone.FalseEasting) / (zone.ScaleFactor * rectifyingRadius);
        // Coefficients of the inverse series, each truncated at n^6; only the first three
        // harmonics are used.
        var beta2 = 0.5 * n
            - 0.666666666666666666 * Math.Pow(n, 2)
            + 0.385416666666666667 * Math.Pow(n, 3)
            - 0.00277777777777777778 * Math.Pow(n, 4)
            - 0.158203125 * Math.Pow(n, 5)
            + 0.159059193121693122 * Math.Pow(n, 6);
        var beta4 = 0.0208333333333333333 * Math.Pow(n, 2)
            + 0.0666666666666666667 * Math.Pow(n, 3)
            - 0.303472222222222222 * Math.Pow(n, 4)
            + 0.438095238095238095 * Math.Pow(n, 5)
            - 0.289018838872354497 * Math.Pow(n, 6);
        var beta6 = 0.0354166666666666667 * Math.Pow(n, 3)
            - 0.0440476190476190476 * Math.Pow(n, 4)
            - 0.0466517857142857143 * Math.Pow(n, 5)
            + 0.0613866843033509701 * Math.Pow(n, 6);
        // Subtracting the harmonic terms from ξ and η gives the foot-point values ξ′ and η′ on the
        // sphere.
        var footNorthing = adjustedNorthing
            - beta2 * Math.Sin(2.0 * adjustedNorthing) * Math.Cosh(2.0 * adjustedEasting)
            - beta4 * Math.Sin(4.0 * adjustedNorthing) * Math.Cosh(4.0 * adjustedEasting)
            - beta6 * Math.Sin(6.0 * adjustedNorthing) * Math.Cosh(6.0 * adjustedEasting);
        var footEasting = adjustedEasting
            - beta2 * Math.Cos(2.0 * adjustedNorthing) * Math.Sinh(2.0 * adjustedEasting)
            - beta4 * Math.Cos(4.0 * adjustedNorthing) * Math.Sinh(4.0 * adjustedEasting)
            - beta6 * Math.Cos(6.0 * adjustedNorthing) * Math.Sinh(6.0 * adjustedEasting);
        // Longitude offset from the central meridian; atan limits it to ±90°, which is wide enough
        // for a zone a few degrees across.
        var longitudeOffsetRad = Math.Atan(Math.Sinh(footEasting) / Math.Cos(footNorthing));
        // The argument is tan of conformal latitude, sin ξ′ / √(sinh² η′ + cos² ξ′). The iteration
        // returns tan of geodetic latitude, and atan then gives the latitude itself.
        var latitudeRad = Math.Atan(ApproximateTrmLatitude(Math.Sin(footNorthing) / Math.Sqrt(Math.Pow(Math.Sinh(footEasting), 2.0) + Math.Pow(Math.Cos(footNorthing), 2.0)), ecc));
        return new GeoCoordinate(
            LatitudeDeg: latitudeRad * 180.0 / Math.PI,
            LongitudeDeg: zone.CentralMeridianDeg + longitudeOffsetRad * 180.0 / Math.PI);
    }

    /// <summary>
    /// Solves τ·√(1+σ²) − σ·√(1+τ²) = τ′ for τ, where σ depends on τ through the eccentricity. It
    /// uses Newton steps starting from τ = τ′. The loop always runs five times with no convergence
    /// test, which is plenty given how small the eccentricity correction is.
    /// </summary>
    private static double ApproximateTrmLatitude(double sineTermSum, double ecc)
    {
        var estimate = sineTermSum;
        for (var iteration = 0; iteration < 5; iteration++)
        {
            var correction = Math.Sinh(ecc * Atanh(ecc * estimate / Math.Sqrt(1.0 + estimate * estimate)));
            var error = estimate * Math.Sqrt(1.0 + correction * correction) - correction * Math.Sqrt(1.0 + estimate * estimate) - sineTermSum;
            var derivative = (Math.Sqrt((1.0 + correction * correction) * (1.0 + estimate * estimate)) - correction * estimate)
                * (1.0 - ecc * ecc) * Math.Sqrt(1.0 + estimate * estimate)
                / (1.0 + (1.0 - ecc * ecc) * estimate * estimate);
            estimate -= error / derivative;
        }

        return estimate;
    }

    /// <summary>
    /// The log form needs |value| &lt; 1. That holds here because ecc &lt; 1 and estimate / √(1 +
    /// estimate²) is always below 1 in magnitude.
    /// </summary>
    private static double Atanh(double value) => 0.5 * Math.Log((1.0 + value) / (1.0 - value));
}
