namespace BaselineProcessing;

/// <summary>
/// Solution status written on a processed baseline result and on epoch records.
/// </summary>
public static class GnssSolutionStatus
{
    public const string Fixed = "Fixed";
    public const string Float = "Float";
    public const string Single = "Single";
    public const string Unknown = "Unknown";
    public const string SolverFailed = "SolverFailed";
}

/// <summary>
/// QC status of a baseline; Blocked and Failed are also matched as prefixes or parts of a status.
/// </summary>
public static class GnssBaselineStatus
{
    public const string Good = "Good";
    public const string FloatSolution = "Float Solution";
    public const string Blocked = "Blocked";
    public const string MaskedOut = "Masked Out";
    public const string NotSolved = "Not Solved";
    public const string Failed = "Failed";
}

/// <summary>
/// Coordinate status of an unknown control station.
/// </summary>
public static class GnssControlCoordinateStatus
{
    public const string NotSolved = "Not Solved";
    public const string BlockedByMask = "Blocked By Mask";
    public const string Failed = "Failed";
}

/// <summary>
/// Ids of the GNSS view modes; the sample factory also shows them as the option names.
/// </summary>
public static class GnssViewModeIds
{
    public const string GeographicMap = "Geographic Map";
    public const string LocalGridMap = "Local Grid Map";
    public const string NetworkDiagram = "Network Diagram";
    public const string GridDiagram = "Grid Diagram";
}

/// <summary>
/// Ids of the GNSS map providers.
/// </summary>
public static class GnssMapProviderIds
{
    public const string AvaloniaMaps = "avalonia-maps";
    public const string PrototypeGenerated = "Prototype Generated";
    public const string OpenStreetMap = "openstreetmap";
}

/// <summary>
/// Status a station takes from a valid RINEX observation file.
/// </summary>
public enum GnssResultStatus
{
    RINEXObserved
}

/// <summary>
/// Fixed values of the GNSS report tables.
/// </summary>
public static class GnssReportTextTable
{
    /// <summary>
    /// Antenna reference point, the point a vertical antenna height is measured to.
    /// </summary>
    public const string ARPLabelValue = "ARP";
}

/// <summary>
/// File naming of the prototype scenario SVG captures.
/// </summary>
public static class GnssPrototypeVisualContracts
{
    public const string SvgCapturePrefix = "gnss-prototype-";
    public const string SvgCaptureExtension = ".svg";
}

/// <summary>
/// One map tile: zoom level, column and row.
/// </summary>
public readonly record struct TileXYZC(int Z, int X, int Y);

/// <summary>
/// The PNG and PDF files of one network graphics export.
/// </summary>
public sealed class GnssNetworkGraphicsExportResult
{
    public string NetworkPlotPngPath { get; init; } = string.Empty;
    public string NetworkPlotPdfPath { get; init; } = string.Empty;
    public string BaselineMapPngPath { get; init; } = string.Empty;
    public string BaselineMapPdfPath { get; init; } = string.Empty;
    public string ErrorEllipsePngPath { get; init; } = string.Empty;
    public string ErrorEllipsePdfPath { get; init; } = string.Empty;
}
