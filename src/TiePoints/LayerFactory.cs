using App.BluetoothTransfer;

namespace TiePoints;

/// <summary>
/// Creates tile layers for the selectable imagery sources.
/// </summary>
public static class LayerFactory
{
    /// <summary>
    /// Creates the tile layer for the supplied source kind.
    /// </summary>
    public static TileLayer Create(ImageryProviderKind kind, string? sentinelHubApiKey = null, DateOnly? date = default(DateOnly?) )
    {
        TileLayer layer;
        switch (kind)
        {
        // Without an explicit date the Sentinel layer uses two days before today in UTC.
        case ImageryProviderKind.Default:
            string? apiKey = sentinelHubApiKey;
            DateOnly? requestedDate = date;
            layer = new SentinelHubBasemap(apiKey, null, new DateOnly?(requestedDate.HasValue ? requestedDate.GetValueOrDefault() : GetDefaultSentinelDate()));
            break;
        case ImageryProviderKind.Readonly:
            layer = new EsriWorldImagery(null);
            break;
        // Every other kind is looked up in the imagery catalog and must have a tile template, or
        // WaybackLayer throws.
        default:
            layer = new WaybackLayer(ImagerySourceCatalog.FindBySource(kind));
            break;
        }

        return layer;
    }

    /// <summary>
    /// Uses the date two days before the current UTC date.
    /// </summary>
    private static DateOnly GetDefaultSentinelDate()
    {
        return DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-2.0));
    }
}
