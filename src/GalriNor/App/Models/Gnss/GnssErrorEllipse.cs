/*
 * Describes one station's error ellipse by semi-axes in meters and rotation in degrees.
 */
namespace GalriNor.App.Models.Gnss;

public sealed class GnssErrorEllipse
{
    public string StationName { get; set; } = string.Empty;

    public double SemiMajorMeters { get; set; }

    public double SemiMinorMeters { get; set; }

    public double RotationDegrees { get; set; }
}
