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
    /// Extent along the first corner coordinate (the drawing's X).
    /// </summary>
    public double Width => NorthSouthMax - NorthSouthMin;

    /// <summary>
    /// Extent along the second corner coordinate (the drawing's Y).
    /// </summary>
    public double Height => WestEastMax - WestEastMin;

    /// <summary>
    /// Only finite corners spanning a non-zero width and height make a usable area.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(Width) && double.IsFinite(Height) && Width > 0 && Height > 0;

    public string DisplayText => string.Format(
        CultureInfo.InvariantCulture,
        "{0:F3}, {1:F3} - {2:F3}, {3:F3}",
        NorthSouthMin,
        WestEastMin,
        NorthSouthMax,
        WestEastMax);
}
