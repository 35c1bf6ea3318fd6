/*
 * Plain settings for a local grid origin, rotation, scale and translation, with the same members
 * and defaults as the custom definition's local grid.
 */
namespace GalriNor.App.Models.Gnss;

public sealed class GnssLocalGridSettings
{
    public string OriginStationName { get; set; } = string.Empty;
    public double OriginEasting { get; set; }
    public double OriginNorthing { get; set; }
    public double RotationAngleDegrees { get; set; }
    public double ScaleFactor { get; set; } = 1d;
    public double TranslationEasting { get; set; }
    public double TranslationNorthing { get; set; }
}
