/*
 * Describes a web tile basemap; BuildTileUrl fills {z}, {x} and {y} with invariant-culture
 * integers, so zoom 3, x 5, y 2 turns …/{z}/{x}/{y}.png into …/3/5/2.png.
 */
using System.Globalization;

namespace TiePoints;

public sealed record KmlBasemap(string DisplayName, string TileUrlTemplate, string Attribution, int MaxZoom)
{
    public string BuildTileUrl(int zoom, int x, int y)
    {
        return TileUrlTemplate
            .Replace("{z}", zoom.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{x}", x.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{y}", y.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
