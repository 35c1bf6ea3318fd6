using Localization;

namespace GalriNor.App.Models;

/// <summary>
/// Default option values of the geo label command, the same the geo label dialog starts with.
/// </summary>
public static class GeoLabelDefaults
{
    /// <summary>Tie-point northing and easting used when none is stored.</summary>
    public static string GdaEpoch => StringTable.CwS();
}
