using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BaselineProcessing;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using Platform;
using SkiaSharp;
using Subdivision;

namespace TiePoints;

/// <summary>
/// Keeps the map data download request of a drawing in its sidecar data, with the status of the
/// last run, and runs the download for the picked area: the imagery tiles of the area are fetched
/// through the tile cache and inserted as one image. Vector features and elevation are not
/// downloaded.
/// </summary>
public sealed class MapDataDownloader
{
    private const string SidecarListName = "MapDataDownload";
    private const string RequestKey = "Request";
    private const string StatusKey = "Status";
    private const string TileCacheFolderName = "TileCache";
    private const string ImageryInserted = nameof(ImageryInserted);

    /// <summary>The request stored in the drawing, or the default request when none is.</summary>
    public MapDataDownloadRequest Create(CadNodSidecarData sidecar)
    {
        Dictionary<string, string> values = SidecarStore.CollectSurveyValues(sidecar, SidecarListName);
        if (values.TryGetValue(RequestKey, out string? json) && !string.IsNullOrWhiteSpace(json))
        {
            try
            {
                return JsonSerializer.Deserialize<MapDataDownloadRequest>(json) ?? new MapDataDownloadRequest();
            }
            catch (JsonException)
            {
            }
        }

        return new MapDataDownloadRequest();
    }

    /// <summary>Stores <paramref name="request"/> and <paramref name="status"/> in the drawing.</summary>
    public void PersistRequest(CadNodSidecarData sidecar, MapDataDownloadRequest? request, string status)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [RequestKey] = JsonSerializer.Serialize(request ?? new MapDataDownloadRequest()),
            [StatusKey] = status ?? string.Empty
        };
        SidecarStore.StoreValueSet(sidecar, SidecarListName, values, false);
    }

    public async Task<MapDataDownloadResult> DownloadAndInsertAsync(
        CadOpenDocument document,
        MapDataDownloadRequest request,
        IProgress<MapDataDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        MapDataDownloadArea? area = request.SelectedArea;
        if (area == null || !area.IsValid)
        {
            // The map data dialog's own message for a download without a valid area.
            string noArea = GalriNor.App.Strings.Get("csii._u");
            progress?.Report(new MapDataDownloadProgress(noArea, 0));
            return new MapDataDownloadResult(false, noArea, false);
        }

        if (!request.SatelliteImagery)
        {
            string message = area.DisplayText;
            progress?.Report(new MapDataDownloadProgress(message, 100));
            PersistRequest(document.NodSidecarData, request, message);
            return new MapDataDownloadResult(false, message, false);
        }

        // The tile source gives the layer; the area's corners, taken to latitude and longitude,
        // give the tiles at the highest zoom that keeps them within the KML basemap's tile limit.
        TileLayer layer = LayerFactory.Create(request.ImagerySourceOverride ?? ImagerySourceCatalog.FindByDisplayName(request.SatelliteSource).Source, request.SentinelHubApiKey);
        GeodeticCoordinate southWest = ToGeographic(request, area.NorthSouthMin, area.WestEastMin);
        GeodeticCoordinate northEast = ToGeographic(request, area.NorthSouthMax, area.WestEastMax);
        int zoom = layer.MaxZoom;
        TileBounds bounds = RinexTools.ForBounds(default, northEast.Latitude, southWest.Latitude, southWest.Longitude, northEast.Longitude, zoom);
        while (bounds.TileCount > KmlExporter.MaxMapTiles && zoom > 2)
        {
            bounds = RinexTools.ForBounds(default, northEast.Latitude, southWest.Latitude, southWest.Longitude, northEast.Longitude, --zoom);
        }

        // Each tile is fetched through the tile cache, so a cached tile needs no request; a failed
        // request ends the run with the downloader's error.
        string cacheRoot = Path.Combine(StorageBootstrapper.SupportFilesRoot, TileCacheFolderName);
        using HttpClient httpClient = new HttpClient();
        TileDownloader downloader = new TileDownloader(new TileCache(httpClient, ThrottlePolicy.ForProvider(layer.Source, layer.Source.ToString()), cacheRoot));
        using SKBitmap mosaic = new SKBitmap(bounds.TileColumnCount * RinexTools.TileSize, bounds.TileRowCount * RinexTools.TileSize);
        using (SKCanvas canvas = new SKCanvas(mosaic))
        {
            int fetched = 0;
            foreach (TileXYZC tile in bounds.EnumerateTiles())
            {
                byte[] data = await downloader.DownloadTileAsync(layer, tile.X, tile.Y, tile.Z, cancellationToken);
                using SKBitmap? tileBitmap = SKBitmap.Decode(data);
                if (tileBitmap != null)
                {
                    canvas.DrawBitmap(tileBitmap, (tile.X - bounds.MinX) * RinexTools.TileSize, (tile.Y - bounds.MinY) * RinexTools.TileSize);
                }

                fetched++;
                progress?.Report(new MapDataDownloadProgress(layer.DisplayName, fetched * 100.0 / bounds.TileCount, fetched, bounds.TileCount));
            }
        }

        string imagePath = Path.Combine(cacheRoot, string.Create(CultureInfo.InvariantCulture, $"{layer.Source}_{bounds.ZoomLevel}_{bounds.MinX}_{bounds.MinY}_{bounds.MaxX}_{bounds.MaxY}.png"));
        using (FileStream stream = File.Create(imagePath))
        {
            mosaic.Encode(stream, SKEncodedImageFormat.Png, 100);
        }

        // The mosaic spans whole tiles; its edges are placed on the drawing by the area's drawing
        // units per degree.
        double west = RinexTools.TileXToLon(bounds.MinX, bounds.ZoomLevel);
        double east = RinexTools.TileXToLon(bounds.MaxX + 1, bounds.ZoomLevel);
        double north = RinexTools.TileYToLat(bounds.MinY, bounds.ZoomLevel);
        double south = RinexTools.TileYToLat(bounds.MaxY + 1, bounds.ZoomLevel);
        double unitsPerLongitude = area.Width / (northEast.Longitude - southWest.Longitude);
        double unitsPerLatitude = area.Height / (northEast.Latitude - southWest.Latitude);
        ScRasterImage image = new ScRasterImage(
            imagePath,
            new ScPoint(area.NorthSouthMin + (west - southWest.Longitude) * unitsPerLongitude, area.WestEastMin + (south - southWest.Latitude) * unitsPerLatitude, 0d),
            new ScPoint((east - west) * unitsPerLongitude, 0d, 0d),
            new ScPoint(0d, (north - south) * unitsPerLatitude, 0d),
            document.Engine.CurrentLayerName,
            "BYLAYER",
            "BYLAYER",
            -1f,
            0f,
            mosaic.Width,
            mosaic.Height);
        document.Engine.AddEntitiesWithUndo([image], SidecarListName);

        string inserted = ImageryInserted + " " + imagePath;
        PersistRequest(document.NodSidecarData, request, inserted);
        return new MapDataDownloadResult(true, inserted, true);
    }

    /// <summary>
    /// Drawing coordinates to latitude and longitude through the request's datum and zone; with a
    /// reference point, shifted as KmlExporter shifts them.
    /// </summary>
    private static GeodeticCoordinate ToGeographic(MapDataDownloadRequest request, double x, double y)
    {
        PhilippineGridConverter converter = new PhilippineGridConverter();
        GeodeticCoordinate point = converter.GridToGeographic(x, y, request.Datum, request.Zone);
        if (request.DoNotUseReferencePoint)
        {
            return point;
        }

        GeodeticCoordinate reference = converter.GridToGeographic(ParseNumber(request.DrawingEast), ParseNumber(request.DrawingNorth), request.Datum, request.Zone);
        return new GeodeticCoordinate(
            point.Latitude + ParseNumber(request.GoogleEarthLatitude) - reference.Latitude,
            point.Longitude + ParseNumber(request.GoogleEarthLongitude) - reference.Longitude);
    }

    private static double ParseNumber(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}
