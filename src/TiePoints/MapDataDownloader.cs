using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using Subdivision;

namespace TiePoints;

/// <summary>
/// Keeps the map data download request of a drawing in its sidecar data, with the status of the
/// last run, and runs the download for the picked area. The map, imagery and elevation servers are
/// outside this program: the run reports its progress and answers that nothing was imported.
/// </summary>
public sealed class MapDataDownloader
{
    private const string SidecarListName = "MapDataDownload";
    private const string RequestKey = "Request";
    private const string StatusKey = "Status";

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

    public Task<MapDataDownloadResult> DownloadAndInsertAsync(
        CadOpenDocument document,
        MapDataDownloadRequest request,
        IProgress<MapDataDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        MapDataDownloadArea? area = request.SelectedArea;
        if (area == null || !area.IsValid)
        {
            const string noArea = "No valid download area is selected.";
            progress?.Report(new MapDataDownloadProgress(noArea, 0));
            return Task.FromResult(new MapDataDownloadResult(false, noArea, false));
        }

        string message = "Map data for " + area.DisplayText + " was not downloaded: the map data servers are not reachable from this program.";
        progress?.Report(new MapDataDownloadProgress(message, 100));
        PersistRequest(document.NodSidecarData, request, message);
        return Task.FromResult(new MapDataDownloadResult(false, message, false));
    }
}
