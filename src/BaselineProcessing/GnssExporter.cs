/*
 * Writes a GNSS project's control data to disk as CSV tables, DXF drawings and indented JSON.
 * ExportControlFilesAsync writes six files into the layout's CAD folder. ExportControlJsonAsync
 * writes one JSON file into the root folder, checks its station list before writing and records
 * the path on the project. Every builder gets its points from GnssCadExporter.BuildControlPoints
 * and renders them to a string through shared helpers. The DXF builders emit text as
 * group-code/value line pairs through AddPair, and the CSV builders escape or HTML-encode the
 * free-text fields.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Core;
using Localization;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace BaselineProcessing;

public sealed class GnssExporter
{
    public const string GnssControlJsonTxtFileName = "GNSSCONTROL.JSON";
    public const string ControlPointsJsonFileName = "GNSSControlPoints.json";

    /// <summary>
    /// Writes the six files one after another, each with File.WriteAllTextAsync, which replaces any
    /// existing file of the same name. Each builder calls BuildControlPoints on its own. If a write
    /// fails or is cancelled, the files already written stay on disk and no result is returned. The
    /// JSON written here is not passed through ValidateControlExportOrder.
    /// </summary>
    public async Task<GnssControlExportResult> ExportControlFilesAsync(
        GnssProject project,
        CancellationToken cancellationToken = default)
    {
        string cadFolder = LayerNames.GetLayout(project).CadFolder;
        string controlNeCoordinateTablePath = Path.Combine(cadFolder, GnssCsvExchangeService.ControlNeCoordinateTableFileName);
        string stationDataPath = Path.Combine(cadFolder, GnssCsvExchangeService.StationDataFileName);
        string controlNeCoordinateTableDxfPath = Path.Combine(cadFolder, GnssCsvExchangeService.ControlNeCoordinateTableDxfFileName);
        string inputTxtPath = Path.Combine(cadFolder, GnssCsvExchangeService.InputTxtFileName);
        string controlDiagramDxfPath = Path.Combine(cadFolder, GnssCsvExchangeService.ControlDiagramDxfFileName);
        string coordinateTableDxfPath = Path.Combine(cadFolder, GnssCsvExchangeService.CoordinateTableDxfFileName);

        await File.WriteAllTextAsync(
            controlNeCoordinateTablePath,
            BuildControlNeCsv(project),
            cancellationToken);
        await File.WriteAllTextAsync(
            stationDataPath,
            BuildStationDataCsv(project),
            cancellationToken);
        await File.WriteAllTextAsync(
            controlNeCoordinateTableDxfPath,
            BuildControlNeCoordinateTableDxf(project),
            cancellationToken);
        await File.WriteAllTextAsync(
            inputTxtPath,
            BuildControlJson(project, GnssCsvExchangeService.InputTxtFileName),
            cancellationToken);
        await File.WriteAllTextAsync(
            controlDiagramDxfPath,
            BuildControlDiagramDxf(project),
            cancellationToken);
        await File.WriteAllTextAsync(
            coordinateTableDxfPath,
            BuildCoordinateTableDxf(project),
            cancellationToken);

        // The first four paths go through the constructor and the two drawing paths through the
        // initializer, so the result lists every file written above.
        return new GnssControlExportResult(
            controlNeCoordinateTablePath,
            stationDataPath,
            controlNeCoordinateTableDxfPath,
            inputTxtPath)
        {
            ControlDiagramDxfPath = controlDiagramDxfPath,
            CoordinateTableDxfPath = coordinateTableDxfPath
        };
    }

    /// <summary>
    /// Builds the JSON, validates it and only then writes it. A failed validation throws before the
    /// write, so no file is created and LastControlJsonPath keeps its previous value. The project
    /// is changed only after the write succeeds.
    /// </summary>
    public async Task<string> ExportControlJsonAsync(
        GnssProject project,
        CancellationToken cancellationToken = default)
    {
        string rootFolder = LayerNames.GetLayout(project).RootFolder;
        string filePath = Path.Combine(rootFolder, GnssCsvExchangeService.ControlJsonTxtFileName);

        string json = BuildControlJson(project, GnssCsvExchangeService.ControlJsonTxtFileName);
        ValidateControlExportOrder(project, json);

        await File.WriteAllTextAsync(filePath, json, cancellationToken);
        project.LastControlJsonPath = filePath;
        return filePath;
    }

    /// <summary>
    /// Writes one CSV row per control point, in the order BuildControlPoints returns them, under a
    /// fixed header. Numbers use the invariant culture, so the decimal separator is always '.' and
    /// never the field comma. Text fields go through EscapeCsv, and RMS goes through FormatDegrees,
    /// so a missing RMS leaves an empty field between commas.
    /// </summary>
    private static string BuildControlNeCsv(GnssProject project)
    {
        StringBuilder content = new StringBuilder();
        content.AppendLine(GnssCsvExchangeService.ControlNeCoordinateTableHeader);

        foreach (ControlPoint point in GnssCadExporter.BuildControlPoints(project))
        {
            content.Append(EscapeCsv(point.PointNumber)).Append(',');
            content.Append(point.Easting.ToString(GnssCsvExchangeService.Coordinate3Format, CultureInfo.InvariantCulture)).Append(',');
            content.Append(point.Northing.ToString(GnssCsvExchangeService.Coordinate3Format, CultureInfo.InvariantCulture)).Append(',');
            content.Append(point.Elevation.ToString(GnssCsvExchangeService.Coordinate3Format, CultureInfo.InvariantCulture)).Append(',');
            content.Append(EscapeCsv(point.Description)).Append(',');
            content.Append(EscapeCsv(point.Status)).Append(',');
            content.Append(FormatDegrees(point.Rms)).Append(',');
            content.Append(EscapeCsv(point.Solution)).Append(',');
            content.Append(point.Epochs.ToString(CultureInfo.InvariantCulture)).Append(',');
            content.Append(point.Latitude.ToString(GnssCsvExchangeService.Coordinate9Format, CultureInfo.InvariantCulture)).Append(',');
            content.AppendLine(point.Longitude.ToString(GnssCsvExchangeService.Coordinate9Format, CultureInfo.InvariantCulture));
        }

        return content.ToString();
    }

    /// <summary>
    /// Builds the station-data file from fixed template pieces, HTML-encoding the project name,
    /// point numbers and statuses. It writes one header block and then one repeated block per
    /// control point, ending with a footer line.
    /// </summary>
    private static string BuildStationDataCsv(GnssProject project)
    {
        StringBuilder content = new StringBuilder();
        content.AppendLine(GnssCsvExchangeService.StationDataHeader);
        content.AppendLine(GnssCsvExchangeService.StationDataTypeRow);

        // metadata is the same StringBuilder as content, not a copy, so these appends land in
        // content in the order they are written.
        StringBuilder metadata = content;
        metadata.Append(GnssCsvExchangeService.StationMetadataPrefix);
        metadata.Append(HtmlEncode(project.ProjectName));
        metadata.AppendLine(GnssCsvExchangeService.ProjectMetadataSuffix);

        foreach (ControlPoint point in GnssCadExporter.BuildControlPoints(project))
        {
            content.AppendLine(GnssCsvExchangeService.StationDataPointRow);
            metadata = content;
            metadata.Append(GnssCsvExchangeService.StationMetadataPrefix);
            metadata.Append(HtmlEncode(point.PointNumber));
            metadata.AppendLine(GnssCsvExchangeService.StationMetadataBetweenFirstAndRole);
            metadata = content;
            metadata.Append(GnssCsvExchangeService.PointRolePrefix);
            metadata.Append(HtmlEncode(point.Status));
            metadata.AppendLine(GnssCsvExchangeService.PointRoleSuffix);
            metadata = content;
            metadata.Append(GnssCsvExchangeService.PointCoordinatesPrefix);
            // Coordinates are written longitude first, then latitude, then ellipsoidal height.
            // Swapping the first two would change the meaning of every point row.
            metadata.Append(point.Longitude.ToString(GnssCsvExchangeService.Coordinate9Format, CultureInfo.InvariantCulture));
            metadata.Append(GnssCsvExchangeService.CoordinateSeparator);
            metadata.Append(point.Latitude.ToString(GnssCsvExchangeService.Coordinate9Format, CultureInfo.InvariantCulture));
            metadata.Append(GnssCsvExchangeService.CoordinateSeparator);
            metadata.Append(point.EllipsoidalHeight.ToString(GnssCsvExchangeService.Coordinate3Format, CultureInfo.InvariantCulture));
            metadata.AppendLine(GnssCsvExchangeService.PointCoordinatesSuffix);
            content.AppendLine(GnssCsvExchangeService.PointRowEnd);
        }

        content.AppendLine(GnssCsvExchangeService.StationDataFooter);
        return content.ToString();
    }

    /// <summary>
    /// Draws each control point with a label and connects only baselines whose Result reports
    /// Success. A missing Result counts as not successful through '?? false'.
    /// </summary>
    private static string BuildControlNeCoordinateTableDxf(GnssProject project)
    {
        // ToDictionary throws ArgumentException if two points share a number that differs only by
        // case. A duplicate therefore stops the export rather than silently dropping a point.
        Dictionary<string, ControlPoint> pointsByNumber = GnssCadExporter.BuildControlPoints(project).ToDictionary(
            point => point.PointNumber,
            StringComparer.OrdinalIgnoreCase);
        StringBuilder content = new StringBuilder();
        StartDxf(content);
        AddPair(content, 0, StringTable.CachedString12868());
        AddPair(content, 2, GnssCsvExchangeService.DxfBodySection);

        foreach (ControlPoint point in pointsByNumber.Values)
        {
            AddPoint(content, point, GetControlDxfLayer(point));
            AddTextAboveDxfPoint(content, point, GetControlDxfLayer(point));
        }

        // Baselines whose end stations have no matching control point are skipped, so no line is
        // drawn to a missing coordinate.
        foreach (GnssBaseline baseline in project.Baselines.Where(baseline => baseline.Result?.Success ?? false))
        {
            if (pointsByNumber.TryGetValue(baseline.FromStationName, out ControlPoint? fromPoint)
                && pointsByNumber.TryGetValue(baseline.ToStationName, out ControlPoint? toPoint))
            {
                AddLine(content, fromPoint, toPoint, GnssCsvExchangeService.BaselineLayer);
            }
        }

        AddPair(content, 0, GnssCsvExchangeService.DxfEndSection);
        AddPair(content, 0, GnssCsvExchangeService.DxfEndOfFile);
        return content.ToString();
    }

    /// <summary>
    /// Builds an anonymous object graph and serializes it. With default serializer options, member
    /// names such as Use or PointNumber keep their casing, while explicitly named members such as
    /// stationName stay camelCase. generatedAt is the UTC time of the call, so two calls never
    /// produce identical output.
    /// </summary>
    private static string BuildControlJson(GnssProject project, string fileName)
    {
        // Stations with blank names are dropped. When names collide case-insensitively, the first
        // station in project order wins, for example "P1" and "p1" keep only the first.
        Dictionary<string, GnssStation> stationsByName = project.Stations
            .Where(station => !string.IsNullOrWhiteSpace(station.StationName))
            .GroupBy(station => station.StationName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<ControlPoint> points = GnssCadExporter.BuildControlPoints(project);
        // Unlike the DXF builders, duplicate point numbers are grouped here, keeping the first, so
        // this method does not throw on them.
        Dictionary<string, ControlPoint> pointsByNumber = points
            .GroupBy(point => point.PointNumber, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First(),
                StringComparer.OrdinalIgnoreCase);

        var controlPoints = new
        {
            fileName,
            schemaVersion = 1,
            projectName = project.ProjectName,
            workflowLabel = project.WorkflowLabel,
            workflowType = project.WorkflowType.ToString(),
            generatedAt = DateTimeOffset.UtcNow,
            coordinateMetadata = project.CoordinateMetadata,
            adjustmentSummary = new
            {
                Summary = project.AdjustmentResult?.Summary,
                Mode = project.AdjustmentResult?.Mode,
                ObservationCount = project.AdjustmentResult?.ObservationCount,
                UnknownComponentCount = project.AdjustmentResult?.UnknownComponentCount,
                DegreesOfFreedom = project.AdjustmentResult?.DegreesOfFreedom,
                Redundancy = project.AdjustmentResult?.Redundancy
            },
            stations = project.Stations.Where(station => !string.IsNullOrWhiteSpace(station.StationName)).OrderBy(station => station.StationName, StringComparer.OrdinalIgnoreCase).Select(station =>
            {
                // A failed lookup leaves point null, and each field below then falls back to the
                // station's own values.
                pointsByNumber.TryGetValue(station.StationName, out ControlPoint? point);
                return new
                {
                    stationName = station.StationName,
                    station.Use,
                    role = (point?.Role ?? station.DisplayRole).ToString(),
                    stationType = point?.Role == GnssStationRole.BaseReference || station.DisplayRole == GnssStationRole.BaseReference ? "Base Station" : station.StationType,
                    coordinateStatus = point?.CoordinateStatus ?? station.CoordinateStatus,
                    coordinateSource = (point?.CoordinateSource ?? station.CoordinateSource).ToString(),
                    manualCoordinateType = (point?.ManualCoordinateType ?? station.ManualCoordinateType).ToString(),
                    latitude = point?.Latitude ?? station.AdjustedLatitude ?? station.KnownLatitude ?? station.Latitude ?? station.GeographicCoordinate.Latitude,
                    longitude = point?.Longitude ?? station.AdjustedLongitude ?? station.KnownLongitude ?? station.Longitude ?? station.GeographicCoordinate.Longitude,
                    ellipsoidalHeight = point?.EllipsoidalHeight ?? station.AdjustedEllipsoidalHeight ?? station.KnownEllipsoidalHeight ?? station.EllipsoidHeight ?? station.GeographicCoordinate.EllipsoidHeight,
                    easting = point?.Easting ?? station.AdjustedEasting ?? station.Easting ?? station.ProjectedCoordinate.Easting,
                    northing = point?.Northing ?? station.AdjustedNorthing ?? station.Northing ?? station.ProjectedCoordinate.Northing,
                    elevation = point?.Elevation ?? station.AdjustedElevation ?? station.Elevation ?? station.ProjectedCoordinate.Elevation,
                    ecefX = station.KnownEcefX ?? station.EcefX ?? station.EcefCoordinate.X ?? station.ApproxEcefX,
                    ecefY = station.KnownEcefY ?? station.EcefY ?? station.EcefCoordinate.Y ?? station.ApproxEcefY,
                    ecefZ = station.KnownEcefZ ?? station.EcefZ ?? station.EcefCoordinate.Z ?? station.ApproxEcefZ,
                    station.AntennaHeight,
                    station.AntennaHeightType,
                    station.AntennaModel,
                    station.AntennaSerial,
                    station.AntennaReferencePoint,
                    station.ReceiverType,
                    station.SetupWarning,
                    adjustedStatus = point?.Status ?? string.Empty,
                    adjustedSolution = point?.Solution ?? string.Empty
                };
            }).ToList(),
            points = points.Select(point =>
            {
                stationsByName.TryGetValue(point.PointNumber, out GnssStation? station);
                return new
                {
                    point.PointNumber,
                    point.Latitude,
                    point.Longitude,
                    point.EllipsoidalHeight,
                    point.Easting,
                    point.Northing,
                    point.Elevation,
                    point.Description,
                    point.Status,
                    point.Rms,
                    point.Solution,
                    point.Epochs,
                    role = point.Role.ToString(),
                    coordinateSource = point.CoordinateSource.ToString(),
                    manualCoordinateType = point.ManualCoordinateType.ToString(),
                    coordinateStatus = point.CoordinateStatus,
                    markStatus = point.Status,
                    antennaHeight = station?.AntennaHeight,
                    antennaHeightType = station?.AntennaHeightType ?? string.Empty,
                    antennaModel = station?.AntennaModel ?? string.Empty,
                    antennaSerial = station?.AntennaSerial ?? string.Empty,
                    receiverType = station?.ReceiverType ?? string.Empty,
                    setupWarning = station?.SetupWarning ?? string.Empty
                };
            }).ToList()
        };

        return JsonSerializer.Serialize(controlPoints, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Compares the trimmed, distinct, case-insensitively sorted station names of the project with
    /// those read back from the JSON. Because both lists are sorted and de-duplicated before
    /// comparing, the check passes exactly when the two name sets match. For example, project names
    /// {"B", "a"} and JSON names {"a", "B"} both become ["a", "B"].
    /// </summary>
    private static void ValidateControlExportOrder(GnssProject project, string json)
    {
        string[] expectedStationNames = project.Stations
            .Where(station => !string.IsNullOrWhiteSpace(station.StationName))
            .Select(station => station.StationName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        using JsonDocument document = JsonDocument.Parse(json);
        // A missing or non-array "stations" property throws the same exception as a mismatch, so
        // the caller sees one error type for both failures.
        if (!document.RootElement.TryGetProperty("stations", out JsonElement stationsElement)
            || stationsElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("Control export validation failed: stations[] must contain complete StationName values in identical ascending order.");
        }

        // Entries without a stationName string, or with a blank one, are dropped. This mirrors the
        // blank-name filter on the expected side.
        string[] actualStationNames = stationsElement.EnumerateArray()
            .Select(station => station.TryGetProperty("stationName", out JsonElement stationName)
                ? stationName.GetString()
                : null)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (!expectedStationNames.SequenceEqual(actualStationNames, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Control export validation failed: stations[] must contain complete StationName values in identical ascending order.");
        }
    }

    /// <summary>
    /// Draws every enabled baseline whether or not it was solved, unlike the coordinate-table DXF,
    /// which needs a successful Result. Each line gets a label at its midpoint. Duplicate point
    /// numbers throw here, as in BuildControlNeCoordinateTableDxf.
    /// </summary>
    private static string BuildControlDiagramDxf(GnssProject project)
    {
        Dictionary<string, ControlPoint> pointsByNumber = GnssCadExporter.BuildControlPoints(project).ToDictionary(
            point => point.PointNumber,
            StringComparer.OrdinalIgnoreCase);

        StringBuilder content = new StringBuilder();
        StartDxf(content);
        AddPair(content, 0, StringTable.CachedString12868());
        AddPair(content, 2, GnssCsvExchangeService.DxfBodySection);

        foreach (GnssBaseline baseline in project.Baselines.Where(baseline => baseline.IsEnabled))
        {
            if (pointsByNumber.TryGetValue(baseline.FromStationName, out ControlPoint? fromPoint)
                && pointsByNumber.TryGetValue(baseline.ToStationName, out ControlPoint? toPoint))
            {
                AddLine(content, fromPoint, toPoint, GnssCsvExchangeService.BaselineLayer);
                // The label sits at the average of the two ends. For example, (100, 200, 10) and
                // (300, 400, 20) put it at (200, 300, 15), with text height 2.2.
                AddDxfText(
                    content,
                    new PointLabel(
                        (fromPoint.Easting + toPoint.Easting) / 2.0,
                        (fromPoint.Northing + toPoint.Northing) / 2.0,
                        (fromPoint.Elevation + toPoint.Elevation) / 2.0,
                        BuildBaselineText(baseline, fromPoint, toPoint),
                        GnssCsvExchangeService.DefaultTextLayer,
                        2.2));
            }
        }

        AddPair(content, 0, GnssCsvExchangeService.DxfEndSection);
        AddPair(content, 0, GnssCsvExchangeService.DxfEndOfFile);
        return content.ToString();
    }

    /// <summary>
    /// Lays out a text table below the drawing. With no points, only the empty section and end
    /// markers are written.
    /// </summary>
    private static string BuildCoordinateTableDxf(GnssProject project)
    {
        IReadOnlyList<ControlPoint> points = GnssCadExporter.BuildControlPoints(project);
        StringBuilder content = new StringBuilder();
        StartDxf(content);
        AddPair(content, 0, StringTable.CachedString12868());
        AddPair(content, 2, GnssCsvExchangeService.DxfBodySection);

        if (points.Count > 0)
        {
            // The table starts at the smallest easting and 10 units below the smallest northing.
            // The title and column line follow, and then each row drops by 3. With a minimum
            // northing of 1000, the title is at 990, the columns at 987 and the first point row at
            // 984.
            double x = points.Min(point => point.Easting);
            double y = points.Min(point => point.Northing) - 10;
            AddDxfText(content, new PointLabel(x, y, 0, GnssCsvExchangeService.CoordinateTableTitle, GnssCsvExchangeService.CoordinateLayer, 2.5));

            y -= 3;
            AddDxfText(content, new PointLabel(x, y, 0, GnssCsvExchangeService.CoordinateTableColumns, GnssCsvExchangeService.CoordinateLayer, 2.2));

            foreach (ControlPoint point in points)
            {
                y -= 3.0;
                // The row layout is the shared format string, filled with invariant-culture
                // values, so decimals use '.' regardless of the machine's locale.
                string row = string.Format(
                    CultureInfo.InvariantCulture,
                    GnssCsvExchangeService.CoordinateTableRowFormat,
                    point.PointNumber,
                    point.Easting,
                    point.Northing,
                    point.Elevation,
                    point.Status,
                    FormatDegrees(point.Rms),
                    point.Solution,
                    point.Epochs);
                AddDxfText(content, new PointLabel(x, y, 0, row, GnssCsvExchangeService.CoordinateLayer, 2.2));
            }
        }

        AddPair(content, 0, GnssCsvExchangeService.DxfEndSection);
        AddPair(content, 0, GnssCsvExchangeService.DxfEndOfFile);
        return content.ToString();
    }

    /// <summary>
    /// Writes a leading section that holds one group-9 variable and its group-1 value, closed with
    /// the end-section marker. It must run before the body section is opened, because every builder
    /// calls it first.
    /// </summary>
    private static void StartDxf(StringBuilder content)
    {
        AddPair(content, 0, StringTable.CachedString12868());
        AddPair(content, 2, GnssCsvExchangeService.DxfEntities);
        AddPair(content, 9, GnssCsvExchangeService.DxfHeaderVariableProjectName);
        AddPair(content, 1, GnssCsvExchangeService.DxfProjectName);
        AddPair(content, 0, GnssCsvExchangeService.DxfEndSection);
    }

    /// <summary>
    /// Writes a point entity: group 8 holds the layer, and groups 10/20/30 hold X/Y/Z as easting,
    /// northing and elevation. A blank layer falls back to the free-solve layer.
    /// </summary>
    private static void AddPoint(StringBuilder content, ControlPoint point, string layer)
    {
        AddPair(content, 0, GnssCsvExchangeService.DxfPointType);
        AddPair(content, 8, string.IsNullOrWhiteSpace(layer) ? GnssCsvExchangeService.ControlFreeSolveLayer : layer);
        AddPair(content, 10, point.Easting);
        AddPair(content, 20, point.Northing);
        AddPair(content, 30, point.Elevation);
    }

    /// <summary>
    /// Places the point number 1.5 units east and 1.5 units north of the point at text height 2.5.
    /// For example, a point at (500, 800) gets its label at (501.5, 801.5), so the text does not
    /// sit on the marker.
    /// </summary>
    private static void AddTextAboveDxfPoint(StringBuilder content, ControlPoint point, string layer)
    {
        AddDxfText(content, new PointLabel(
            point.Easting + 1.5,
            point.Northing + 1.5,
            point.Elevation,
            point.PointNumber,
            layer,
            2.5));
    }

    /// <summary>
    /// Writes a line entity, with groups 10/20/30 for the start and 11/21/31 for the end. A blank
    /// layer falls back to the default line layer.
    /// </summary>
    private static void AddLine(StringBuilder content, ControlPoint from, ControlPoint to, string layer)
    {
        AddPair(content, 0, GnssCsvExchangeService.DxfLineType);
        AddPair(content, 8, string.IsNullOrWhiteSpace(layer) ? GnssCsvExchangeService.DefaultLineLayer : layer);
        AddPair(content, 10, from.Easting);
        AddPair(content, 20, from.Northing);
        AddPair(content, 30, from.Elevation);
        AddPair(content, 11, to.Easting);
        AddPair(content, 21, to.Northing);
        AddPair(content, 31, to.Elevation);
    }

    /// <summary>
    /// Writes a text entity, with group 40 for the height and group 1 for the string. A blank layer
    /// falls back to the default text layer.
    /// </summary>
    private static void AddDxfText(StringBuilder content, PointLabel text)
    {
        AddPair(content, 0, GnssCsvExchangeService.DxfTextType);
        AddPair(content, 8, string.IsNullOrWhiteSpace(text.Layer) ? GnssCsvExchangeService.DefaultTextLayer : text.Layer);
        AddPair(content, 10, text.East);
        AddPair(content, 20, text.North);
        AddPair(content, 30, text.Elevation);
        AddPair(content, 40, text.Height);
        AddPair(content, 1, text.Text);
    }

    /// <summary>
    /// Chooses the layer from Kind: First maps to the fixed layer, FirstAlt to the free-solve
    /// layer, and any other value to the general control layer.
    /// </summary>
    private static string GetControlDxfLayer(ControlPoint point)
    {
        return point.Kind switch
        {
            SubscriptionStatus.First => GnssCsvExchangeService.ControlFixedLayer,
            SubscriptionStatus.FirstAlt => GnssCsvExchangeService.ControlFreeSolveLayer,
            _ => GnssCsvExchangeService.ControlLayer
        };
    }

    /// <summary>
    /// Length comes from the solved result first, then from the baseline itself, and finally from
    /// the horizontal distance between the points. Elevation is ignored in that last case, so (0,0)
    /// to (3,4) gives "5.000 m". A missing RMS leaves two spaces inside the text. Trim removes only
    /// the trailing space left when there is no solution text.
    /// </summary>
    private static string BuildBaselineText(GnssBaseline baseline, ControlPoint from, ControlPoint to)
    {
        double length = baseline.Result?.BaselineLength
            ?? baseline.BaselineLength
            ?? Math.Sqrt(Math.Pow(to.Easting - from.Easting, 2.0) + Math.Pow(to.Northing - from.Northing, 2.0));
        string solution = baseline.Result?.SolutionStatus ?? baseline.SolutionType;
        string rms = FormatDegrees(baseline.Result?.Rms ?? baseline.Rms);
        return $"{length:0.000} m RMS {rms} {solution}".Trim();
    }

    /// <summary>
    /// Each DXF pair is two lines: the group code, then its value. Every entity relies on this
    /// strict alternation.
    /// </summary>
    private static void AddPair(StringBuilder content, int code, string value)
    {
        content.AppendLine(code.ToString(CultureInfo.InvariantCulture));
        content.AppendLine(value);
    }

    /// <summary>
    /// Numeric values use the shared coordinate format with the invariant culture, so decimals
    /// always use '.' and a comma never splits a value.
    /// </summary>
    private static void AddPair(StringBuilder content, int code, double value)
    {
        content.AppendLine(code.ToString(CultureInfo.InvariantCulture));
        content.AppendLine(value.ToString(GnssCsvExchangeService.InputCoordinateFormat, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Quotes the value only when it contains a comma, a double quote or a newline, doubling any
    /// inner quotes. For example, a,b becomes "a,b" and say "x" becomes "say ""x""". Values without
    /// those characters pass through unchanged.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n'))
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    /// <summary>
    /// A null value becomes an empty string before encoding, so a missing name still yields a
    /// well-formed template line.
    /// </summary>
    private static string HtmlEncode(string? value)
    {
        return System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
    }

    /// <summary>
    /// Formats an optional value with the three-decimal coordinate format. Null gives an empty
    /// string, which leaves an empty field in CSV rows and in baseline labels.
    /// </summary>
    private static string FormatDegrees(double? value)
    {
        return value?.ToString(GnssCsvExchangeService.Coordinate3Format, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
