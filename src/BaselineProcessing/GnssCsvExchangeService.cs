using Core;

namespace BaselineProcessing;

/// <summary>
/// File names, layers, number formats and fixed rows of the GNSS control export files.
/// </summary>
public static class GnssCsvExchangeService
{
    // Output files.
    public const string ControlNeCoordinateTableFileName = "control_ne_coordinates.csv";
    public const string StationDataFileName = "station_data.kml";
    public const string ControlNeCoordinateTableDxfFileName = "control_ne_coordinates.dxf";
    public const string InputTxtFileName = "input.txt";
    public const string ControlDiagramDxfFileName = "control_diagram.dxf";
    public const string CoordinateTableDxfFileName = "coordinate_table.dxf";
    public const string ControlJsonTxtFileName = "control.json.txt";

    // Number formats.
    public const string Coordinate3Format = "0.000";
    public const string Coordinate9Format = "0.000000000";
    public const string InputCoordinateFormat = "0.########";

    // Control coordinate table (CSV): one header row, then one row per control point in the
    // column order BuildControlNeCsv writes.
    public const string ControlNeCoordinateTableHeader = "Point,Easting,Northing,Elevation,Description,Status,RMS,Solution,Epochs,Latitude,Longitude";

    // Station data (KML): longitude, latitude and height per point.
    public const string StationDataHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
    public const string StationDataTypeRow = "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>";
    public const string StationMetadataPrefix = "<name>";
    public const string ProjectMetadataSuffix = "</name>";
    public const string StationDataPointRow = "<Placemark>";
    public const string StationMetadataBetweenFirstAndRole = "</name>";
    public const string PointRolePrefix = "<description>";
    public const string PointRoleSuffix = "</description>";
    public const string PointCoordinatesPrefix = "<Point><coordinates>";
    public const string CoordinateSeparator = ",";
    public const string PointCoordinatesSuffix = "</coordinates></Point>";
    public const string PointRowEnd = "</Placemark>";
    public const string StationDataFooter = "</Document></kml>";

    // DXF group values.
    public const string DxfEntities = "HEADER";
    public const string DxfHeaderVariableProjectName = "$PROJECTNAME";
    public const string DxfProjectName = "GNSS Control";
    public const string DxfBodySection = "ENTITIES";
    public const string DxfEndSection = "ENDSEC";
    public const string DxfEndOfFile = "EOF";
    public const string DxfPointType = "POINT";
    public const string DxfLineType = "LINE";
    public const string DxfTextType = "TEXT";

    // Layers, shared with the drawing export.
    public const string ControlFixedLayer = GnssCadExporter.FixedControlLayer;
    public const string ControlFreeSolveLayer = GnssCadExporter.UnknownControlLayer;
    public const string ControlLayer = GnssCadExporter.ControlPointsLayer;
    public const string BaselineLayer = GnssCadExporter.BaselinesLayer;
    public const string DefaultLineLayer = GnssCadExporter.BaselinesLayer;
    public const string DefaultTextLayer = GnssCadExporter.LabelsLayer;
    public const string CoordinateLayer = GnssCadExporter.TablesLayer;

    // Coordinate table drawing.
    public const string CoordinateTableTitle = nameof(CoordinateTableTitle);
    public const string CoordinateTableColumns = nameof(CoordinateTableColumns);
    public const string CoordinateTableRowFormat = "{0}   {1:0.000}   {2:0.000}   {3:0.000}   {4}   {5}   {6}   {7}";
}

/// <summary>
/// One text written to an export drawing: position, content, layer and text height.
/// </summary>
public sealed record PointLabel(double East, double North, double Elevation, string Text, string Layer, double Height);

/// <summary>
/// The files one control export wrote: the control coordinate CSV, the station data, the control
/// coordinate table DXF and the control JSON copy, then the diagram and table drawings.
/// </summary>
public sealed record GnssControlExportResult(string CsvPath, string StationDataPath, string DxfPath, string JsonPath)
{
    public string ControlDiagramDxfPath { get; init; } = string.Empty;

    public string CoordinateTableDxfPath { get; init; } = string.Empty;
}
