/*
 * Converts a LocationFix from the demo source into a local east/north position in metres, relative
 * to fixed base coordinates that match the simulator's defaults. Samples without a fix, or from
 * any other source, are rejected with an explanatory message.
 */
using System;
using ParcelImport;
using Core;
using GalriNor.App.CAD.Entities;

namespace LicenseGuard;

public sealed class SurveyPointConverter : IParcelLocator
{
    private const double _baseLatitude = 14.5995;
    private const double _baseLongitude = 120.9842;

    public bool TryLocate(LocationFix location, out PositionFix position, out string message)
    {
        position = null;
        if (!location.HasFix)
        {
            message = "Demo receiver waiting for synthetic lock.";
            return false;
        }

        if (location.SourceName.Equals("Demo Mover", StringComparison.OrdinalIgnoreCase))
        {
            // This reverses the simulator's projection, so with the default base a demo point 18 m
            // east maps back to about (18, 0).
            var metersPerDegreeLon = 111320.0 * Math.Cos(_baseLatitude * Math.PI / 180.0);
            var eastMeters = (location.Longitude - _baseLongitude) * metersPerDegreeLon;
            var northMeters = (location.Latitude - _baseLatitude) * 111320.0;
            position = new PositionFix(new ScPoint(eastMeters, northMeters, 0), location.AccuracyMeters, location.HeadingDegrees, location.SourceName, true);
            message = location.AccuracyMeters is { } accuracy
                ? $"Synthetic RTK sample with +/-{accuracy:F1} m simulated accuracy."
                : "Demo Mover";
            return true;
        }

        message = "External GNSS sources are not available in this build. Use the demo source or disable this receiver.";
        return false;
    }
}
