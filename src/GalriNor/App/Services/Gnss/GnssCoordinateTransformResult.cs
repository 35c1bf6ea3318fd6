/*
 * An immutable record pairing a coordinate system id with a status message and a completion flag.
 */
namespace GalriNor.App.Services.Gnss
{
    public sealed record GnssCoordinateTransformResult(string CrsId, string StatusMessage, bool IsFullyImplemented);
}
