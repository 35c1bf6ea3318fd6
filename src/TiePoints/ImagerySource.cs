using System;
using System.Globalization;
using Localization;

namespace TiePoints;

/// <summary>
/// One imagery source a job can be configured with: its tile URL template, attribution and highest zoom
/// level, and whether it needs a Sentinel Hub key or may be offered as a KML basemap.
/// </summary>
public sealed record ImagerySource(ImageryProviderKind Source, string DisplayName, string TileUrlTemplate, string Attribution, int MaxZoom, bool RequiresSentinelHubKey = false, bool IncludeAsKmlBasemap = false)
{
    /// <summary>
    /// Parameter order is zoom, y, x, unlike TileLayer.GetTileUrl, which takes zoom, x, y. Ordinal,
    /// invariant-culture replacement keeps the digits free of locale formatting.
    /// </summary>
    public string FormatTileUrl(int zoom, int y, int x)
    {
        return TileUrlTemplate.Replace(StringTable.cdV(), zoom.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal).Replace(StringTable.cdv(), y.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal).Replace(StringTable.cdW(), x.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
