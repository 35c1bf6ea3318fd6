/*
 * Immutable pair of geodetic latitude and longitude, both in degrees.
 */
namespace Alignment;

internal readonly record struct GeoCoordinate(double LatitudeDeg, double LongitudeDeg);
