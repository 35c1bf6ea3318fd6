/*
 * Holds the settings for a map data download and pairs them with the action a dialog ends with.
 * MapDataDownloadRequest is an init-only record whose property defaults form a full starting
 * request, so callers set only what differs or derive variants with `with` expressions.
 * MapDataDownloadDialogResult carries an action plus an optional request and can be deconstructed
 * into both.
 */
namespace GalriNor.App.Models.Survey;

/// <summary>
/// With no initializers set, this already requests roads and satellite imagery in WGS84, with the
/// reference point switched off and all other feature layers off.
/// </summary>
public sealed record MapDataDownloadRequest
{
    public string Projection { get; init; } = "WGS";
    public string Datum { get; init; } = "WGS84";
    public string Zone { get; init; } = "Zone 44";
    /// <summary>
    /// Defaults to true, matching the empty reference point and coordinate strings below.
    /// </summary>
    public bool DoNotUseReferencePoint { get; init; } = true;
    public string ReferencePoint { get; init; } = string.Empty;
    public string DrawingNorth { get; init; } = string.Empty;
    public string DrawingEast { get; init; } = string.Empty;
    public string GoogleEarthLatitude { get; init; } = string.Empty;
    public string GoogleEarthLongitude { get; init; } = string.Empty;
    public bool SimplifyGeometry { get; init; } = true;
    public bool MergeWithExistingLayers { get; init; }
    public bool RemoveDuplicates { get; init; } = true;
    /// <summary>
    /// Kept as text with its unit suffix; nothing here parses it.
    /// </summary>
    public string Tolerance { get; init; } = "0.25m";
    public bool SatelliteImagery { get; init; } = true;
    public string SatelliteSource { get; init; } = "Esri World Imagery";
    /// <summary>
    /// Null unless an imagery provider override is set.
    /// </summary>
    public TiePoints.ImageryProviderKind? ImagerySourceOverride { get; init; }
    public string SentinelHubApiKey { get; init; } = string.Empty;
    public bool DownloadDem { get; init; }
    public bool AddHillshade { get; init; }
    public string DemSource { get; init; } = "OpenTopography SRTM";
    public string DemResolution { get; init; } = "30m";
    public string DemLayer { get; init; } = "DEM_30m";
    public bool CreateDemPointGrid { get; init; }
    public bool RoadsAndStreets { get; init; } = true;
    public bool Buildings { get; init; }
    public bool WaterFeatures { get; init; }
    public bool AdministrativeBoundaries { get; init; }
    public bool LandUse { get; init; }
    public bool Railways { get; init; }
    public string RailwayDetailSource { get; init; } = "Overpass API";
    public bool AutoCreateLayers { get; init; } = true;
    public string RoadsLayer { get; init; } = "ROADS";
    public string BuildingsLayer { get; init; } = "BUILDINGS";
    public string WaterLayer { get; init; } = "WATER";
    public string AdministrativeBoundariesLayer { get; init; } = "BOUNDARIES";
    public string LandUseLayer { get; init; } = "LAND_USE";
    public string RailwaysLayer { get; init; } = "RAILWAYS";
    /// <summary>
    /// Null until an area is set; record equality compares it through its own Equals.
    /// </summary>
    public MapDataDownloadArea? SelectedArea { get; init; }
}

/// <summary>
/// Request is nullable, so a result can carry an action with no request.
/// </summary>
public sealed record MapDataDownloadDialogResult(
    MapDataDownloadDialogAction Action,
    MapDataDownloadRequest? Request)
{
    /// <summary>
    /// Lets callers write `var (action, request) = result;`, with the outputs in constructor
    /// parameter order.
    /// </summary>
    public void Deconstruct(out MapDataDownloadDialogAction action, out MapDataDownloadRequest? request)
    {
        action = Action;
        request = Request;
    }
}
