/*
 * Builds World_Imagery tile URLs, using either a fixed endpoint or the latest release fetched from
 * the catalog. Preload stores that release in m_restHarvest. GetTileUrl and ResolveUrlAsync read
 * the field once and fall back when it is still null: GetTileUrl then builds a default-endpoint
 * URL, and ResolveUrlAsync returns a null URL. Call Preload first if you want the release paths.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using TiePoints;

namespace App.BluetoothTransfer;

/// <summary>
/// ArcGIS World_Imagery tiles. Once <see cref="Preload" /> has fetched the latest imagery release, tile URLs
/// and resolved URLs come from that release; before that, tiles come from the default tile endpoint.
/// </summary>
public sealed class EsriWorldImagery : TileLayer
{
    /// <summary>ArcGIS World_Imagery XYZ tile endpoint.</summary>
    internal const string c_arcgisRestTileBase = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile";

    private readonly WaybackCatalog m_restHarvestClient;

    private ImageryRelease m_restHarvest;

    public EsriWorldImagery(WaybackCatalog catalog = null)
    {
        // With no catalog given, the layer uses WaybackCatalog.Shared.
        m_restHarvestClient = catalog ?? WaybackCatalog.Shared;
    }

    public ImageryProviderKind Source => ImageryProviderKind.Readonly;

    public string DisplayName => StringTable.cex();

    public int MaxZoom => 18;

    public void Validate()
    {
    }

    public async Task Preload(HttpClient httpClient, double centerLat, double centerLon, CancellationToken cancellationToken)
    {
        m_restHarvest = await m_restHarvestClient.GetLatestReleaseAsync(httpClient, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    public string GetTileUrl(int pageNumber, int xTileNo, int yTileNo)
    {
        // Reading the field once makes the null check and the use below see the same release, even
        // if Preload assigns it meanwhile.
        ImageryRelease harvest = m_restHarvest;
        if (harvest == null)
        {
            // This fallback URL puts y before x, in the same order that FormatTileUrl fills page,
            // y, x.
            return $"{StringTable.eaI()}{StringTable.BBL()}{pageNumber}{StringTable.BBL()}{yTileNo}{StringTable.BBL()}{xTileNo}";
        }
        return harvest.FormatTileUrl(pageNumber, xTileNo, yTileNo);
    }

    public Task<string> ResolveUrlAsync(HttpClient httpClient, double centerLat, double centerLon, CancellationToken cancellationToken)
    {
        ImageryRelease harvest = m_restHarvest;
        if (harvest == null)
        {
            // The result stays null until Preload has stored a release.
            return Task.FromResult<string>(null);
        }

        return m_restHarvestClient.GetTileTemplateAsync(httpClient, harvest, centerLat, centerLon, cancellationToken);
    }
}
