using System.Net.Http;
using Localization;

namespace TiePoints;

/// <summary>
/// Downloads tile bytes through the tile cache and reports provider communication failures as tile
/// request errors.
/// </summary>
public sealed class TileDownloader
{
    private readonly TileCache tileCache;

    public async Task<byte[]> DownloadTileAsync(TileLayer layer, int column, int row, int zoom, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Validate runs before the URL is built so a misconfigured layer fails before any request.
        layer.Validate();
        string url = layer.GetTileUrl(zoom, column, row);

        byte[] result;
        try
        {
            byte[]? data = await tileCache.GetTileAsync(url, zoom, column, row, cancellationToken).ConfigureAwait(false);
            result = data!;
        }
        catch (HttpRequestException exception)
        {
            throw new TileRequestException($"Imagery provider failed for {layer.DisplayName}: {exception.Message}" + StringTable.eaR(), exception);
        }

        return result;
    }

    public TileDownloader(TileCache tileCache)
    {
        this.tileCache = tileCache;
    }
}
