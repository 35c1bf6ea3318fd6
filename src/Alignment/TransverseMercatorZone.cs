/*
 * Immutable parameter set for one transverse Mercator zone, read by the inverse projection.
 */
namespace Alignment;

internal sealed record TransverseMercatorZone(
    string ZoneName,
    double CentralMeridianDeg,
    int EpsgCode,
    double LatitudeOfOriginDeg,
    double ScaleFactor,
    double FalseEasting,
    double FalseNorthing);
