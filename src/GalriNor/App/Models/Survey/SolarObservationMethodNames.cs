/*
 * Holds the fixed string names of the two solar observation methods.
 */
namespace GalriNor.App.Models.Survey;

public static class SolarObservationMethodNames
{
    public const string PagasaMethod = "PAGASA";
    public const string SolarEphemerisMethod = "SolarEphemeris";
}
