using System.Globalization;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// The rectangle picked on the drawing for a map data download, its corners normalised so the
/// first pair holds the smaller values.
/// </summary>
public sealed record MapDataDownloadArea(
    double NorthSouthMin,
    double WestEastMin,
    double NorthSouthMax,
    double WestEastMax)
{
    /// <summary>
    /// Only finite corners spanning a non-zero width and height make a usable area.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(NorthSouthMin) && double.IsFinite(WestEastMin)
        && double.IsFinite(NorthSouthMax) && double.IsFinite(WestEastMax)
        && NorthSouthMax > NorthSouthMin && WestEastMax > WestEastMin;

    public string DisplayText => string.Format(
        CultureInfo.InvariantCulture,
        "{0:F3}, {1:F3} - {2:F3}, {3:F3}",
        NorthSouthMin,
        WestEastMin,
        NorthSouthMax,
        WestEastMax);
}
