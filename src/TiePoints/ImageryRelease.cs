using System;
using System.Globalization;
using Localization;

namespace TiePoints;

/// <summary>
/// One World_Imagery release: its number, release date, title, tile URL template and metadata URL.
/// </summary>
public sealed record ImageryRelease(string ReleaseNumber, DateOnly ReleaseDate, string Title, string TileUrlTemplate, string MetadataUrl)
{
    /// <summary>
    /// Builds a tile URL from the release's tile URL template.
    /// </summary>
    public string FormatTileUrl(int pageNumber, int xTileNo, int yTileNo)
    {
        // Ordinal, invariant-culture replacement; x and y map to the release template's own
        // placeholders.
        return TileUrlTemplate.Replace(StringTable.cFd(), pageNumber.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal).Replace(StringTable.cFE(), yTileNo.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal).Replace(StringTable.cFe(), xTileNo.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
