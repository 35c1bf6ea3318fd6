/*
 * Two label modes; Manual comes first, so it is zero and the default.
 */
namespace GalriNor.App.CAD.Annotation;

public enum CoordinateLabelMode
{
    Manual,
    Polyline
}
