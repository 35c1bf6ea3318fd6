using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TiePoints;

/// <summary>
/// One imagery source a job can be configured with, able to build the URL of each tile.
/// </summary>
public interface TileLayer
{
    ImageryProviderKind Source { get; }

    string DisplayName { get; }

    int MaxZoom { get; }

    /// <summary>
    /// Implementations throw TileRequestException when configuration is missing; SentinelHubBasemap
    /// does so on an empty instance id.
    /// </summary>
    void Validate();

    /// <summary>
    /// Optional preparation before tiles are requested; does nothing by default.
    /// </summary>
    Task Preload(HttpClient httpClient, double centerLat, double centerLon, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Order is zoom, x, y; ImagerySource.FormatTileUrl takes y before x.
    /// </summary>
    string GetTileUrl(int zoom, int x, int y);

    /// <summary>
    /// Optional URL resolved for the given centre; none by default.
    /// </summary>
    Task<string> ResolveUrlAsync(HttpClient httpClient, double centerLat, double centerLon, CancellationToken cancellationToken) => Task.FromResult<string>(null);
}
