/*
 * Turns the adjusted stations of a GNSS project into CAD entities and export files. Each import
 * and export method starts with BuildControlPoints, which joins every adjusted station with its
 * source station and a preferred baseline, then classifies it into a SubscriptionStatus kind that
 * picks its layer, block, marker and metadata. Drawing methods first ensure layers (and, where
 * block references are inserted, block definitions), build a list of entities and add it to the
 * drawing as one undo step. The table and diagram imports first remove entities they tagged
 * earlier, found through the XData operation item. File methods write CSV, JSON or text into the
 * project's CAD folder.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using BaselineProcessing;
using CadImport;
using Collections;
using GalriNor.App;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;

namespace Core;

public sealed class GnssCadExporter
{
    /// <summary>
    /// Layer names that EnsureLayers imports. GetLayerName picks one of the first three by point
    /// kind, and CreateText puts table text on TablesLayer and all other text on LabelsLayer.
    /// </summary>
    public const string FixedControlLayer = "GNSS_Control_Fixed";
    public const string AdjustedControlLayer = "GNSS_Control_Adjusted";
    public const string UnknownControlLayer = "GNSS_Control_Unknown";
    public const string BaselinesLayer = "GNSS_Baselines_Fixed";
    public const string LabelsLayer = "GNSS_Labels";
    public const string TablesLayer = "GNSS_Tables";
    public const string ControlPointsLayer = "GNSS_Control_Points";
    /// <summary>
    /// Application name placed in the XData of block definitions and of the entities tagged by the
    /// import methods. RemoveManagedEntities matches it, ignoring case, to find entities to
    /// replace. The point-database export uses a different application name.
    /// </summary>
    public const string GnssApplicationId = "SELTANO_GNSS";
    public const string FixedControlLabel = "Fixed Control";
    public const string UnknownControlLabel = "Unknown Control";
    public const string AdjustedControlLabel = "Adjusted Control";

    /// <summary>
    /// Runs the full import and keeps only the number of entities it added.
    /// </summary>
    public int ImportAdjustedControlsCount(CadDrawing document, GnssProject project) =>
        ImportAdjustedControls(document, project).CreatedEntityCount;

    /// <summary>
    /// For each control point it adds, as the CAD output settings allow, a point entity with a
    /// square or circle marker, a block reference carrying attribute values, and a coordinate
    /// label. It then optionally adds baseline lines and a coordinate table, all in one undo step.
    /// Unlike the table and diagram imports, it removes nothing first, so a repeated run adds a
    /// second set.
    /// </summary>
    public GnssCadImportResult ImportAdjustedControls(CadDrawing document, GnssProject project)
    {
        IReadOnlyList<ControlPoint> exportedPoints = BuildControlPoints(project);
        // With no adjusted stations the drawing is left untouched, and every count in the result
        // is zero.
        if (exportedPoints.Count == 0)
        {
            return new GnssCadImportResult(0, 0, 0, 0, 0, Array.Empty<ControlPoint>());
        }

        // Block definitions must exist before CreateBlockReference runs, because it throws
        // InvalidOperationException when the definition for a point's kind can't be found.
        EnsureLayers(document);
        EnsureBlockDefinitions(document);
        var entities = new List<ScEntity>();

        foreach (ControlPoint exportedPoint in exportedPoints)
        {
            string layerName = GetLayerName(exportedPoint.Kind);
            var point = new ScPoint(exportedPoint.Easting, exportedPoint.Northing, exportedPoint.Elevation);
            if (project.CadOutputSettings.InsertStationPoints)
            {
                // Fixed points (kind First) get the "GNSS Fixed" display style and the others get
                // "GNSS Export". The size of 8 is screen-relative, so it doesn't scale with zoom.
                var pointEntity = new ScPointEntity(
                    point,
                    layerName,
                    "ByLayer",
                    "ByLayer",
                    -1f,
                    new CadPointDisplaySettings
                    {
                        StyleName = GetDisplayStyle(exportedPoint.Kind),
                        Size = 8f,
                        IsScreenRelative = true
                    },
                    exportedPoint.Elevation);
                pointEntity.SetXData(CreateControlPointXData(exportedPoint));
                entities.Add(pointEntity);
                entities.AddRange(CreateMarker(exportedPoint, point, layerName));
            }
            // The block reference is inserted whether or not station points are, and its XData
            // repeats the point entity's, so either entity identifies the station.
            ScBlockReference blockReference = CreateBlockReference(document, exportedPoint, point, layerName);
            blockReference.SetXData(CreateControlPointXData(exportedPoint));
            entities.Add(blockReference);

            if (project.CadOutputSettings.InsertStationLabels)
            {
                ScPoint labelPoint = point.Translate(
                    project.CadOutputSettings.StationLabelOffsetX,
                    project.CadOutputSettings.StationLabelOffsetY);
                // The interpolated F3 values follow the current culture, unlike the table rows and
                // XData, which use the invariant culture.
                var labelText = $"{exportedPoint.PointNumber}, {exportedPoint.Easting:F3}, {exportedPoint.Northing:F3}, {exportedPoint.Elevation:F3}";
                var label = new ScDText(
                    labelPoint,
                    labelText,
                    (float)project.CadOutputSettings.StationLabelHeight,
                    LabelsLayer,
                    "ByLayer",
                    "ByLayer",
                    -1f);
                label.SetXData(CreateControlPointXData(exportedPoint, "ImportAdjustedControlsToCad"));
                entities.Add(label);
            }
        }

        if (project.CadOutputSettings.InsertBaselineLines)
        {
            // Lines only, without labels. A later ImportControlDiagram removes these lines as
            // well, because they carry the same baseline XData tag.
            entities.AddRange(CreateBaselineEntities(project, exportedPoints, includeLabels: false, options: null));
        }

        if (project.CadOutputSettings.InsertCoordinateTable)
        {
            // The table goes below the south-west corner of the points. ImportCoordinateTable
            // later replaces it, because its text carries the table XData tag.
            entities.AddRange(CreateCoordinateTableEntities(project, exportedPoints, CreateTableOrigin(exportedPoints)));
        }

        document.AddEntitiesWithUndo(entities, "GNSS Control CAD Import");
        // The counts are, in order: all points, then those of kind First, FirstAlt and Second,
        // then the number of entities added to the drawing.
        return new GnssCadImportResult(
            exportedPoints.Count,
            exportedPoints.Count(point => point.Kind == SubscriptionStatus.First),
            exportedPoints.Count(point => point.Kind == SubscriptionStatus.FirstAlt),
            exportedPoints.Count(point => point.Kind == SubscriptionStatus.Second),
            entities.Count,
            exportedPoints);
    }

    /// <summary>
    /// Reports how many block definitions were newly added by comparing counts before and after.
    /// EnsureBlockDefinition skips names already present, so a second call reports 0. Layers are
    /// ensured too but aren't counted.
    /// </summary>
    public GnssBlockCreationResult CreateBlockDefinitions(CadDrawing document)
    {
        int before = document.BlockDefinitions.Count;
        EnsureLayers(document);
        EnsureBlockDefinitions(document);
        return new GnssBlockCreationResult(
            document.BlockDefinitions.Count - before,
            new ArrayReadOnlyList<string>(new[] { "GNSS_Control_Fixed", "GNSS_Control_Unknown", "GNSS_Control_Adjusted" }));
    }

    /// <summary>
    /// Replaces the managed coordinate table. Text tagged with the table operation is removed in
    /// its own undo step, then the new table is added. The result flag tells whether anything was
    /// replaced. When origin is null, the table is placed 10 units below the lowest northing, at
    /// the lowest easting.
    /// </summary>
    public GnssCadTableResult ImportCoordinateTable(
        CadDrawing document,
        GnssProject project,
        ScPoint? origin = null)
    {
        IReadOnlyList<ControlPoint> exportedPoints = BuildControlPoints(project);
        if (exportedPoints.Count == 0)
        {
            return new GnssCadTableResult(0, 0, false);
        }

        EnsureLayers(document);
        // Matches the operation item that CreateText writes through CreateTableXData, since the
        // table text is created with GnssCadConstants.TableLayerName as its tag.
        var replacedCount = RemoveManagedEntities(document, GnssCadConstants.TableLayerName);
        var entities = CreateCoordinateTableEntities(project, exportedPoints, origin ?? CreateTableOrigin(exportedPoints));
        document.AddEntitiesWithUndo(
            entities,
            replacedCount > 0 ? "Update GNSS Control Points Table" : "Create GNSS Control Points Table");
        return new GnssCadTableResult(exportedPoints.Count, entities.Count, replacedCount > 0);
    }

    /// <summary>
    /// Rebuilds the baseline diagram with midpoint labels. Earlier lines and labels tagged with the
    /// baseline operation are removed first, and the result flag records whether any were replaced.
    /// Null options fall back to a default GnssControlDiagramOptions.
    /// </summary>
    public GnssCadDiagramResult ImportControlDiagram(
        CadDrawing document,
        GnssProject project,
        GnssControlDiagramOptions? options = null)
    {
        IReadOnlyList<ControlPoint> exportedPoints = BuildControlPoints(project);
        if (exportedPoints.Count == 0)
        {
            return new GnssCadDiagramResult(0, 0, false);
        }

        EnsureLayers(document);
        // Baseline lines and their labels both carry the BaselineLayerName tag, so one pass
        // removes both, including lines added by ImportAdjustedControls.
        var replacedCount = RemoveManagedEntities(document, GnssCadConstants.BaselineLayerName);
        var entities = CreateBaselineEntities(project, exportedPoints, includeLabels: true, options: options ?? new GnssControlDiagramOptions());
        document.AddEntitiesWithUndo(
            entities,
            replacedCount > 0 ? "Update GNSS Baseline Diagram" : "Create GNSS Baseline Diagram");
        return new GnssCadDiagramResult(exportedPoints.Count, entities.Count, replacedCount > 0);
    }

    /// <summary>
    /// Adds one point entity per control point, all on the adjusted-control layer whatever their
    /// kind. Their XData uses a separate application name, so RemoveManagedEntities never matches
    /// them and repeated exports accumulate. Only layers are ensured, because no block references
    /// are created.
    /// </summary>
    public GnssPointDatabaseExportResult ExportPointDatabase(CadDrawing document, GnssProject project)
    {
        IReadOnlyList<ControlPoint> exportedPoints = BuildControlPoints(project);
        if (exportedPoints.Count == 0)
        {
            return new GnssPointDatabaseExportResult(0, "GNSS Control Points");
        }

        EnsureLayers(document);
        var entities = new List<ScEntity>();
        foreach (ControlPoint point in exportedPoints)
        {
            var gnssPoint = new ScPointEntity(
                new ScPoint(point.Easting, point.Northing, point.Elevation),
                AdjustedControlLayer,
                "ByLayer",
                "ByLayer",
                -1f,
                new CadPointDisplaySettings
                {
                    StyleName = "GNSS Export",
                    Size = 7f,
                    IsScreenRelative = true
                },
                point.Elevation);
            gnssPoint.SetXData(CreatePointExportXData(point));
            entities.Add(gnssPoint);
        }

        document.AddEntitiesWithUndo(entities, "Export GNSS Control Points To Point Database");
        return new GnssPointDatabaseExportResult(entities.Count, "GNSS Control Points");
    }

    public GnssTinIntegrationResult IntegrateWithTin(CadDrawing document, GnssProject project)
    {
        // Integration consists only of the point export. The counts and group name are passed
        // through, with a fixed explanatory message.
        GnssPointDatabaseExportResult result = ExportPointDatabase(document, project);
        return new GnssTinIntegrationResult(
            result.PointCount,
            result.PointGroupName,
            "GNSS control points exported as point entities for the existing pressure-network TIN integration workflow. No new TIN or custom point cloud model was created.");
    }

    /// <summary>
    /// Writes a header and two rows, one for each named station, to a fixed file name in the
    /// project's CAD folder. File.WriteAllLinesAsync overwrites an existing file and doesn't create
    /// a missing folder. The stations are looked up by point number, ignoring case.
    /// </summary>
    public async Task<GnssTraverseControlFileResult> WriteTraverseControlFileAsync(
        GnssProject project,
        string fromStationName,
        string toStationName,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ControlPoint> controlPoints = BuildControlPoints(project);
        ControlPoint? fromPoint = controlPoints.FirstOrDefault(point =>
            point.PointNumber.Equals(fromStationName, StringComparison.OrdinalIgnoreCase));
        ControlPoint? toPoint = controlPoints.FirstOrDefault(point =>
            point.PointNumber.Equals(toStationName, StringComparison.OrdinalIgnoreCase));
        // If either name has no control point, no file is written and the result carries an empty
        // path.
        if (fromPoint is null || toPoint is null)
        {
            return new GnssTraverseControlFileResult(
                false,
                string.Empty,
                "Traverse control file could not be created because the selected control points are unavailable.");
        }

        var folder = LayerNames.GetLayout(project).CadFolder;
        var path = Path.Combine(folder, "gnss_traverse_control.txt");
        string[] lines =
        [
            "SeltaNo GNSS Traverse Control Points",
            BuildControlCsvRow(fromPoint),
            BuildControlCsvRow(toPoint)
        ];
        await File.WriteAllLinesAsync(path, lines, cancellationToken);
        return new GnssTraverseControlFileResult(
            true,
            path,
            "Traverse control file was written inside the current CAD project. Vault was not changed.");
    }

    /// <summary>
    /// Writes the requested formats to fixed file names in the CAD folder. A format that isn't
    /// requested gets an empty path in the result. With no control points, nothing is written, both
    /// paths are empty and the count is 0.
    /// </summary>
    public async Task<GnssStakeoutExportResult> ExportStakeoutAsync(
        GnssProject project,
        bool includeCsv = true,
        bool includeJson = true,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ControlPoint> exportedPoints = BuildControlPoints(project);
        if (exportedPoints.Count == 0)
        {
            return new GnssStakeoutExportResult(string.Empty, string.Empty, 0);
        }

        var folder = LayerNames.GetLayout(project).CadFolder;
        var csvPath = includeCsv ? Path.Combine(folder, "gnss_stakeout_points.csv") : string.Empty;
        var jsonPath = includeJson ? Path.Combine(folder, "gnss_stakeout_points.json") : string.Empty;

        if (includeCsv)
        {
            var builder = new StringBuilder();
            builder.AppendLine("PointNumber,Easting,Northing,Elevation,Description");
            foreach (ControlPoint point in exportedPoints)
            {
                // Name and description go through EscapeCsv because they are free text.
                // Coordinates use the invariant HeightFormat, so no locale comma can split a
                // field.
                builder.AppendLine(string.Join(',',
                    EscapeCsv(point.PointNumber),
                    FormatNumber(point.Easting),
                    FormatNumber(point.Northing),
                    FormatNumber(point.Elevation),
                    EscapeCsv(point.Description)));
            }

            await File.WriteAllTextAsync(csvPath, builder.ToString(), cancellationToken);
        }

        if (includeJson)
        {
            // The JSON carries the raw double values rather than HeightFormat strings. With
            // default serializer options, the property names stay exactly as written here.
            var json = JsonSerializer.Serialize(exportedPoints.Select(point => new
            {
                PointNumber = point.PointNumber,
                Easting = point.Easting,
                Northing = point.Northing,
                Elevation = point.Elevation,
                Description = point.Description
            }), new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(jsonPath, json, cancellationToken);
        }

        return new GnssStakeoutExportResult(csvPath, jsonPath, exportedPoints.Count);
    }

    /// <summary>
    /// Builds one ControlPoint per adjusted station that has a non-blank name, sorted by name
    /// ignoring case. Each station is paired with the source station of the same name and with the
    /// baseline from FindPreferredBaseline. The kind is decided first, because the coordinate,
    /// metadata, coordinate-source and position-mode helpers all branch on it.
    /// </summary>
    public static IReadOnlyList<ControlPoint> BuildControlPoints(GnssProject project)
    {
        // A null adjustment result and an empty station list both give an empty list, and callers
        // treat that as nothing to export.
        if (project.AdjustmentResult?.Stations.Count is null or 0)
        {
            return Array.Empty<ControlPoint>();
        }

        // Source stations are indexed by name ignoring case, and blank names are skipped. When
        // names repeat, the first in project order wins, so "cp1" and "CP1" map to whichever
        // appears first.
        Dictionary<string, GnssStation> sourceStationByName = project.Stations
            .Where(station => !string.IsNullOrWhiteSpace(station.StationName))
            .GroupBy(station => station.StationName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var result = new List<ControlPoint>();
        // Adjusted stations with repeated names aren't collapsed, so each one yields its own
        // control point.
        result.AddRange(project.AdjustmentResult.Stations
            .Where(station => !string.IsNullOrWhiteSpace(station.StationName))
            .OrderBy(station => station.StationName, StringComparer.OrdinalIgnoreCase)
            .Select(adjusted =>
            {
                // A missing source station leaves sourceStation null, and every helper below
                // accepts null.
                sourceStationByName.TryGetValue(adjusted.StationName, out GnssStation? sourceStation);
                GnssBaseline? baseline = FindPreferredBaseline(project, adjusted.StationName);
                // Epochs are 0 when there is no preferred baseline or it has no result.
                int epochCount = baseline?.Result?.EpochCount ?? 0;
                // The standard error is taken from the adjusted station first, then the baseline
                // result's RMS, then the baseline's own RMS. It stays null when all three are
                // missing.
                double? standardError = adjusted.StandardError
                    ?? baseline?.Result?.Rms
                    ?? baseline?.Rms;
                SubscriptionStatus kind = ClassifyControlPoint(adjusted, sourceStation);
                (double exportEasting, double exportNorthing, double exportElevation) =
                    ResolveExportCoordinates(adjusted, sourceStation);
                (string sourceCoordinateStatus, string sourceSolution) =
                    ResolveExportSourceMetadata(adjusted, sourceStation, baseline, kind);
                // Without a source station the role is derived from the kind: First becomes
                // KnownControl and everything else UnknownControl.
                GnssStationRole role = sourceStation?.Role ?? (kind == SubscriptionStatus.First
                    ? GnssStationRole.KnownControl
                    : GnssStationRole.UnknownControl);
                GnssCoordinateSource coordinateSource = ResolveCoordinateSource(adjusted, sourceStation, kind);
                GnssManualCoordinateType manualCoordinateType = sourceStation?.ManualCoordinateType
                    ?? GnssManualCoordinateType.None;
                string rtklibSourcePosition = ResolveExportRtklibSourcePositionMode(adjusted, sourceStation, kind);

                // The description falls back to the adjusted status when the source station's
                // description is missing or blank.
                return new ControlPoint(
                    adjusted.StationName,
                    exportEasting,
                    exportNorthing,
                    exportElevation,
                    string.IsNullOrWhiteSpace(sourceStation?.Description) ? adjusted.Status : sourceStation!.Description!,
                    kind,
                    sourceCoordinateStatus,
                    standardError,
                    sourceSolution,
                    epochCount,
                    adjusted.Latitude,
                    adjusted.Longitude,
                    adjusted.EllipsoidalHeight,
                    role,
                    coordinateSource,
                    manualCoordinateType,
                    rtklibSourcePosition);
            }));

        return new ListReadOnlyWrapper<ControlPoint>(result);
    }

    /// <summary>
    /// Only a known-control source station with manually entered projected coordinates keeps its
    /// own easting and northing. Every other station exports the adjusted coordinates. If either
    /// entered horizontal value is missing from both places, all three adjusted values are used
    /// instead.
    /// </summary>
    private static (double Easting, double Northing, double Elevation) ResolveExportCoordinates(
        GnssAdjustedStation adjusted,
        GnssStation? sourceStation)
    {
        if (sourceStation is
            {
                Role: GnssStationRole.KnownControl,
                CoordinateSource: GnssCoordinateSource.ManualEntry,
                ManualCoordinateType: GnssManualCoordinateType.Projected
            })
        {
            double? easting = sourceStation.Easting ?? sourceStation.ProjectedCoordinate.Easting;
            double? northing = sourceStation.Northing ?? sourceStation.ProjectedCoordinate.Northing;
            if (easting.HasValue && northing.HasValue)
            {
                // Elevation tries the entered elevation, orthometric height, projected elevation
                // and known ellipsoidal height in that order before using the adjusted elevation.
                return (
                    easting.Value,
                    northing.Value,
                    sourceStation.Elevation
                        ?? sourceStation.OrthometricHeight
                        ?? sourceStation.ProjectedCoordinate.Elevation
                        ?? sourceStation.KnownEllipsoidalHeight
                        ?? adjusted.Elevation);
            }
        }

        return (adjusted.Easting, adjusted.Northing, adjusted.Elevation);
    }

    /// <summary>
    /// Fixed and known-control points get the manual-control status and method strings. Other
    /// points take the solution from the baseline result, then the baseline's solution type, then
    /// the adjusted status. A blank solution falls back to the kind's enum name, for example
    /// "Second".
    /// </summary>
    private static (string SourceCoordinateStatus, string SourceSolution) ResolveExportSourceMetadata(
        GnssAdjustedStation adjusted,
        GnssStation? sourceStation,
        GnssBaseline? baseline,
        SubscriptionStatus kind)
    {
        if (kind == SubscriptionStatus.First || sourceStation?.Role == GnssStationRole.KnownControl)
        {
            return (
                Strings.GnssManualControlPointFixed,
                Strings.GnssManualControlMethod);
        }

        string sourceSolution = baseline?.Result?.SolutionStatus
            ?? baseline?.SolutionType
            ?? adjusted.Status;

        string sourceCoordinateStatus;
        // A non-blank adjusted status wins. Otherwise the source station's coordinate status is
        // used, and the kind name is used only when that is null.
        if (!string.IsNullOrWhiteSpace(adjusted.Status))
        {
            sourceCoordinateStatus = adjusted.Status;
        }
        else
        {
            sourceCoordinateStatus = sourceStation?.CoordinateStatus ?? kind.ToString();
        }

        return (
            sourceCoordinateStatus,
            string.IsNullOrWhiteSpace(sourceSolution) ? kind.ToString() : sourceSolution);
    }

    /// <summary>
    /// Known control keeps the source station's coordinate source, or ManualEntry without one. A
    /// status that doesn't equal the fixed text, ignoring case, keeps the source's value or reports
    /// ComputedByRTKLIB. An exactly fixed status reports Adjusted.
    /// </summary>
    private static GnssCoordinateSource ResolveCoordinateSource(
        GnssAdjustedStation adjusted,
        GnssStation? sourceStation,
        SubscriptionStatus kind)
    {
        if (kind == SubscriptionStatus.First || sourceStation?.Role == GnssStationRole.KnownControl)
        {
            return sourceStation?.CoordinateSource ?? GnssCoordinateSource.ManualEntry;
        }

        if (!adjusted.Status.Equals(Strings.GnssFixed, StringComparison.OrdinalIgnoreCase))
        {
            return sourceStation?.CoordinateSource ?? GnssCoordinateSource.ComputedByRTKLIB;
        }

        return GnssCoordinateSource.Adjusted;
    }

    /// <summary>
    /// Follows the same three-way split as ResolveCoordinateSource. Known control gives "Manual", a
    /// non-fixed status gives the source coordinate status or the adjusted status, and a fixed
    /// status gives the fixed text.
    /// </summary>
    private static string ResolveExportRtklibSourcePositionMode(
        GnssAdjustedStation adjusted,
        GnssStation? sourceStation,
        SubscriptionStatus kind)
    {
        if (kind == SubscriptionStatus.First || sourceStation?.Role == GnssStationRole.KnownControl)
        {
            return "Manual";
        }

        if (!adjusted.Status.Equals(Strings.GnssFixed, StringComparison.OrdinalIgnoreCase))
        {
            return sourceStation?.CoordinateStatus ?? adjusted.Status;
        }

        return Strings.GnssFixed;
    }

    /// <summary>
    /// Considers baselines that touch the station at either end, ignoring case and whether the
    /// baseline is enabled. Successful results sort first, then the most epochs, and ties keep
    /// project order because OrderBy is stable. For example, a failed baseline with 900 epochs
    /// ranks below a successful one with 300. The result is null when no baseline touches the
    /// station.
    /// </summary>
    private static GnssBaseline? FindPreferredBaseline(GnssProject project, string stationName) =>
        project.Baselines
            .Where(baseline => baseline.ToStationName.Equals(stationName, StringComparison.OrdinalIgnoreCase) ||
                               baseline.FromStationName.Equals(stationName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(baseline => baseline.Result?.Success ?? false)
            .ThenByDescending(baseline => baseline.Result?.EpochCount ?? 0)
            .FirstOrDefault();

    /// <summary>
    /// Joins the adjusted status, source coordinate status and station type with spaces, with null
    /// parts becoming empty, and tests the rules in order. Fixed markers and known flags win over
    /// float or adjusted markers. The fixed marker counts anywhere as a substring, whereas the
    /// known-control marker must stand alone as a token.
    /// </summary>
    private static SubscriptionStatus ClassifyControlPoint(GnssAdjustedStation adjusted, GnssStation? sourceStation)
    {
        string status = $"{adjusted.Status} {sourceStation?.CoordinateStatus} {sourceStation?.StationType}";
        if (sourceStation?.IsKnownControl == true ||
            sourceStation?.IsKnown == true ||
            status.Contains(Strings.GnssFixed, StringComparison.OrdinalIgnoreCase) ||
            ContainsToken(status, Strings.GnssKnownControl))
        {
            return SubscriptionStatus.First;
        }

        if (status.Contains(Strings.GnssFloatSolution, StringComparison.OrdinalIgnoreCase) ||
            status.Contains(Strings.GnssAdjusted, StringComparison.OrdinalIgnoreCase) ||
            sourceStation?.IsSolved == true)
        {
            return SubscriptionStatus.FirstAlt;
        }

        return SubscriptionStatus.Second;
    }

    /// <summary>
    /// Splits on common separators, drops empty parts and compares whole parts ignoring case. With
    /// "A_B:C", the token "B" matches but "A_B" doesn't.
    /// </summary>
    private static bool ContainsToken(string value, string token) =>
        value.Split([' ', '-', '_', '/', '\\', ',', ';', ':', '.'], StringSplitOptions.RemoveEmptyEntries)
            .Any(part => part.Equals(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Imports each GNSS layer with its colour index string, on every call. TablesLayer and
    /// LabelsLayer share colour "7".
    /// </summary>
    private static void EnsureLayers(CadDrawing document)
    {
        document.Layers.ImportLayer(new CadLayer(FixedControlLayer, "3", "ByLayer", -1f));
        document.Layers.ImportLayer(new CadLayer(AdjustedControlLayer, "4", "ByLayer", -1f));
        document.Layers.ImportLayer(new CadLayer(UnknownControlLayer, "5", "ByLayer", -1f));
        document.Layers.ImportLayer(new CadLayer(BaselinesLayer, "6", "ByLayer", -1f));
        document.Layers.ImportLayer(new CadLayer(LabelsLayer, "7", "ByLayer", -1f));
        document.Layers.ImportLayer(new CadLayer(TablesLayer, "7", "ByLayer", -1f));
    }

    private static void EnsureBlockDefinitions(CadDrawing document)
    {
        EnsureBlockDefinition(document, "GNSS_Control_Fixed", SubscriptionStatus.First);
        EnsureBlockDefinition(document, "GNSS_Control_Unknown", SubscriptionStatus.Second);
        EnsureBlockDefinition(document, "GNSS_Control_Adjusted", SubscriptionStatus.FirstAlt);
    }

    /// <summary>
    /// An existing definition with this name is left untouched, so its geometry and attributes
    /// aren't refreshed. Kind First gets the square outline, FirstAlt a circle of 1.4 and any other
    /// kind a circle of 1.1, all centred on the block origin.
    /// </summary>
    private static void EnsureBlockDefinition(CadDrawing document, string blockName, SubscriptionStatus kind)
    {
        if (document.FindBlockDefinition(blockName) is not null)
        {
            return;
        }

        List<ScEntity> geometry = kind switch
        {
            SubscriptionStatus.First => CreateSquareMarkerGeometry(CadColors.White),
            _ =>
            [
                new ScCircle(
                    new ScPoint(0, 0, 0),
                    kind == SubscriptionStatus.FirstAlt ? 1.4f : 1.1f,
                    CadColors.White,
                    "ByLayer",
                    "ByLayer",
                    -1f)
            ]
        };

        var definition = new ScBlockDefinition(
            blockName,
            new ScPoint(0, 0, 0),
            geometry,
            "GNSS_CONTROL",
            "ByBlock",
            true,
            CreateControlBlockAttributeDefinitions());
        // Keeps the definition's own id and creation time and only attaches XData naming the block
        // under the GNSS application name.
        definition.RestoreState(definition.Id, definition.CreatedAt, new CadXData
        {
            ApplicationName = GnssApplicationId,
            Items = [CadXDataItem.FromString(CadXDataKeys.BlockName + blockName)]
        });

        document.AddBlockDefinition(definition);
    }

    /// <summary>
    /// Four corners at plus and minus 1.25 around the block origin, giving a 2.5-unit square. The
    /// argument is passed straight through as the polyline's layer name.
    /// </summary>
    private static List<ScEntity> CreateSquareMarkerGeometry(string layerName) =>
    [
        new ScPolyline(
            new ArrayReadOnlyList<ScPoint>(
            [
                new ScPoint(-1.25, -1.25, 0),
                new ScPoint(1.25, -1.25, 0),
                new ScPoint(1.25, 1.25, 0),
                new ScPoint(-1.25, 1.25, 0)
            ]),
            layerName,
            "ByLayer",
            "ByLayer",
            -1f,
            true)
    ];

    /// <summary>
    /// Six attribute tags stacked at x = 2, each 1 unit below the one before, from 1.75 down to
    /// -3.25, at height 0.75. The tags and positions must match CreateControlPointAttributes so
    /// that the values line up with their definitions.
    /// </summary>
    private static IReadOnlyList<ScBlockAttributeDefinition> CreateControlBlockAttributeDefinitions() =>
        new ArrayReadOnlyList<ScBlockAttributeDefinition>(
        [
            new("PointNumber", Strings.GnssLabelPointNumber, string.Empty, new ScPoint(2, 1.75, 0), 0.75f, 0f, CadColors.White, "ByLayer", "ByLayer", -1f, GnssCadConstants.TextStyleName, true),
            new("Easting", Strings.GnssLabelEasting, string.Empty, new ScPoint(2, 0.75, 0), 0.75f, 0f, CadColors.White, "ByLayer", "ByLayer", -1f, GnssCadConstants.TextStyleName, true),
            new("Northing", Strings.GnssLabelNorthing, string.Empty, new ScPoint(2, -0.25, 0), 0.75f, 0f, CadColors.White, "ByLayer", "ByLayer", -1f, GnssCadConstants.TextStyleName, true),
            new("Elevation", Strings.GnssLabelElevation, string.Empty, new ScPoint(2, -1.25, 0), 0.75f, 0f, CadColors.White, "ByLayer", "ByLayer", -1f, GnssCadConstants.TextStyleName, true),
            new("Status", Strings.GnssMetadataStatus, string.Empty, new ScPoint(2, -2.25, 0), 0.75f, 0f, CadColors.White, "ByLayer", "ByLayer", -1f, GnssCadConstants.TextStyleName, true),
            new("RMS", "RMS", string.Empty, new ScPoint(2, -3.25, 0), 0.75f, 0f, CadColors.White, "ByLayer", "ByLayer", -1f, GnssCadConstants.TextStyleName, true)
        ]);

    private static ScBlockReference CreateBlockReference(
        CadDrawing document,
        ControlPoint point,
        ScPoint insertionPoint,
        string layerName)
    {
        // The block is chosen by the same kind mapping as GetLayerName and EnsureBlockDefinitions.
        string blockName = point.Kind switch
        {
            SubscriptionStatus.First => "GNSS_Control_Fixed",
            SubscriptionStatus.FirstAlt => "GNSS_Control_Adjusted",
            _ => "GNSS_Control_Unknown"
        };

        ScBlockDefinition definition = document.FindBlockDefinition(blockName)
                                       ?? throw new InvalidOperationException("GNSS control block was not initialized: " + blockName);
        return new ScBlockReference(
            definition,
            insertionPoint,
            1f,
            0f,
            layerName,
            "ByLayer",
            "ByLayer",
            -1f,
            CreateControlPointAttributes(point));
    }

    /// <summary>
    /// Values are formatted with the invariant HeightFormat. A null RMS goes through the nullable
    /// overload and shows as an empty string.
    /// </summary>
    private static IReadOnlyList<ScBlockAttributeReference> CreateControlPointAttributes(ControlPoint point) =>
        new ArrayReadOnlyList<ScBlockAttributeReference>(
        [
            CreateAttribute("PointNumber", point.PointNumber, new ScPoint(2, 1.75, 0)),
            CreateAttribute("Easting", FormatNumber(point.Easting), new ScPoint(2, 0.75, 0)),
            CreateAttribute("Northing", FormatNumber(point.Northing), new ScPoint(2, -0.25, 0)),
            CreateAttribute("Elevation", FormatNumber(point.Elevation), new ScPoint(2, -1.25, 0)),
            CreateAttribute("Status", point.Status, new ScPoint(2, -2.25, 0)),
            CreateAttribute("RMS", FormatNumber(point.Rms), new ScPoint(2, -3.25, 0))
        ]);

    private static ScBlockAttributeReference CreateAttribute(string tag, string value, ScPoint point) =>
        new(tag, value, point, 0.75f, 0f, CadColors.White, "ByLayer", "ByLayer", -1f, GnssCadConstants.TextStyleName, true);

    /// <summary>
    /// Draws in world coordinates the same shapes the blocks use. A point at (100, 200) of kind
    /// First gets corners from (98.75, 198.75) to (101.25, 201.25). Every other kind gets a circle
    /// of 1.25 regardless of the block's 1.4 or 1.1.
    /// </summary>
    private static List<ScEntity> CreateMarker(ControlPoint exportedPoint, ScPoint point, string layerName)
    {
        if (exportedPoint.Kind == SubscriptionStatus.First)
        {
            return
            [
                new ScPolyline(
                    new ArrayReadOnlyList<ScPoint>(
                    [
                        point.Translate(-1.25, -1.25),
                        point.Translate(1.25, -1.25),
                        point.Translate(1.25, 1.25),
                        point.Translate(-1.25, 1.25)
                    ]),
                    layerName,
                    "ByLayer",
                    "ByLayer",
                    -1f,
                    true)
            ];
        }

        return
        [
            new ScCircle(point, 1.25f, layerName, "ByLayer", "ByLayer", -1f)
        ];
    }

    /// <summary>
    /// Builds the table as lines of comma-separated text rather than cells. The title sits at the
    /// origin, the header 3 units lower, and each row another 3 units down. For an origin at y =
    /// 100 with two points, the lines fall at 100, 97, 94 and 91. The title uses the station label
    /// height, while the header and rows use the table height.
    /// </summary>
    private static List<ScEntity> CreateCoordinateTableEntities(
        GnssProject project,
        IReadOnlyList<ControlPoint> exportedPoints,
        ScPoint origin)
    {
        var entities = new List<ScEntity>();
        double left = origin.PreciseX;
        double top = origin.PreciseY;
        // The table text height is raised to at least 1.0. A setting of 0.5 gives 1.0, and 2.5
        // stays 2.5.
        var textHeight = (float)Math.Max(project.CadOutputSettings.CoordinateTableTextHeight, 1.0);

        entities.Add(CreateText(
            new ScPoint(left, top, 0),
            Strings.GnssGeneratedFromProject,
            (float)project.CadOutputSettings.StationLabelHeight,
            GnssCadConstants.TableLayerName));
        top -= 3;

        entities.Add(CreateText(
            new ScPoint(left, top, 0),
            "Name,Easting,Northing,Elevation,Status,RMS,Adjustment,Epochs",
            textHeight,
            GnssCadConstants.TableLayerName));

        // Rows are sorted by name ignoring case, independent of the order they were passed in.
        foreach (ControlPoint point in exportedPoints.OrderBy(point => point.PointNumber, StringComparer.OrdinalIgnoreCase))
        {
            top -= 3;
            string row = string.Format(
                CultureInfo.InvariantCulture,
                "{0},{1:F3},{2:F3},{3:F3},{4},{5},{6},{7}",
                point.PointNumber,
                point.Easting,
                point.Northing,
                point.Elevation,
                point.Status,
                FormatNumber(point.Rms),
                point.Solution,
                point.Epochs);
            entities.Add(CreateText(new ScPoint(left, top, 0), row, textHeight, GnssCadConstants.TableLayerName));
        }

        return entities;
    }

    /// <summary>
    /// Draws enabled baselines as 3D lines between their control points. A baseline is skipped when
    /// either end has no control point, such as a station missing from the adjustment. With labels
    /// on, the non-empty label goes 1 unit east and north of the midpoint, at the table text height
    /// without the 1.0 minimum.
    /// </summary>
    private static List<ScEntity> CreateBaselineEntities(
        GnssProject project,
        IReadOnlyList<ControlPoint> exportedPoints,
        bool includeLabels,
        GnssControlDiagramOptions? options = null)
    {
        options ??= new GnssControlDiagramOptions();
        // ToDictionary throws ArgumentException if two control points share a name ignoring case,
        // so point numbers must be unique in that sense.
        var pointsByName = exportedPoints.ToDictionary(point => point.PointNumber, StringComparer.OrdinalIgnoreCase);
        var entities = new List<ScEntity>();

        foreach (GnssBaseline baseline in project.Baselines.Where(baseline => baseline.IsEnabled))
        {
            if (!pointsByName.TryGetValue(baseline.FromStationName, out ControlPoint? fromPoint) ||
                !pointsByName.TryGetValue(baseline.ToStationName, out ControlPoint? toPoint))
            {
                continue;
            }

            var line = new ScLine(
                new ScPoint(fromPoint.Easting, fromPoint.Northing, fromPoint.Elevation),
                new ScPoint(toPoint.Easting, toPoint.Northing, toPoint.Elevation),
                BaselinesLayer,
                "ByLayer",
                "ByLayer",
                -1f);
            // The XData carries the baseline tag, which lets ImportControlDiagram find and remove
            // the line, plus the from and to station names.
            line.SetXData(CreateTableXData(
                GnssCadConstants.BaselineLayerName,
                string.Concat(CadXDataKeys.FromStation, fromPoint.PointNumber, CadXDataKeys.ToStation, toPoint.PointNumber)));
            entities.Add(line);

            if (includeLabels)
            {
                string label = CreateBaselineLabel(baseline, fromPoint, toPoint, options);
                if (!string.IsNullOrWhiteSpace(label))
                {
                    var midpoint = new ScPoint(
                        (fromPoint.Easting + toPoint.Easting) / 2,
                        (fromPoint.Northing + toPoint.Northing) / 2,
                        (fromPoint.Elevation + toPoint.Elevation) / 2);
                    entities.Add(CreateText(
                        midpoint.Translate(1d, 1d),
                        label,
                        (float)project.CadOutputSettings.CoordinateTableTextHeight,
                        GnssCadConstants.BaselineLayerName));
                }
            }
        }

        return entities;
    }

    /// <summary>
    /// Joins the enabled parts with " | ". With lengths and RMS on, a length of 1234.5678 and an
    /// RMS of 0.0123 give "1234.568 m | MSE 0.012". An empty string tells the caller to skip the
    /// label.
    /// </summary>
    private static string CreateBaselineLabel(
        GnssBaseline baseline,
        ControlPoint from,
        ControlPoint to,
        GnssControlDiagramOptions options)
    {
        var parts = new List<string>();
        if (options.ShowLengths)
        {
            // The length comes from the baseline result first, then the stored baseline length,
            // and only then the horizontal distance between the exported points.
            double length = baseline.Result?.BaselineLength ?? baseline.BaselineLength ?? Distance(from, to);
            parts.Add($"{length:F3} m");
        }

        if (options.ShowRms && (baseline.Result?.Rms ?? baseline.Rms) is { } rms)
        {
            parts.Add($"MSE {rms:F3}");
        }

        if (options.ShowSolution)
        {
            string solution = baseline.Result?.SolutionStatus ?? baseline.SolutionType;
            if (!string.IsNullOrWhiteSpace(solution))
            {
                parts.Add(solution);
            }
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Horizontal distance only, with elevation ignored. Points at (0, 0) and (3, 4) are 5 apart.
    /// </summary>
    private static double Distance(ControlPoint from, ControlPoint to)
    {
        double dE = to.Easting - from.Easting;
        double dN = to.Northing - from.Northing;
        return Math.Sqrt(dE * dE + dN * dN);
    }

    /// <summary>
    /// The layerName argument is the XData tag, not the target layer. The table tag puts text on
    /// TablesLayer, and any other tag, including the baseline tag, puts it on LabelsLayer.
    /// </summary>
    private static ScDText CreateText(ScPoint point, string text, float height, string layerName)
    {
        var label = new ScDText(
            point,
            text,
            height,
            layerName == GnssCadConstants.TableLayerName ? TablesLayer : LabelsLayer,
            "ByLayer",
            "ByLayer",
            -1f);
        label.SetXData(CreateTableXData(layerName, text));
        return label;
    }

    /// <summary>
    /// Picks entities whose XData application name is the GNSS id, ignoring case, and that have an
    /// item equal to the operation key plus the given tag. Entities tagged with the
    /// "ImportAdjustedControlsToCad" operation don't match the table or baseline tags. The count
    /// removed comes back from the drawing.
    /// </summary>
    private static int RemoveManagedEntities(CadDrawing document, string layerName)
    {
        IEnumerable<ScEntity> toRemove = document.Entities
            .Where(entity => entity.XData.ApplicationName.Equals(GnssApplicationId, StringComparison.OrdinalIgnoreCase) &&
                             entity.XData.Items.Any(item => item.StringValue?.Equals(CadXDataKeys.Operation + layerName, StringComparison.OrdinalIgnoreCase) == true));
        return document.RemoveEntitiesWithUndo(toRemove, "Remove Managed GNSS " + layerName);
    }

    /// <summary>
    /// Uses the smallest easting and the smallest northing minus 10, which can come from different
    /// points. Points at (500, 1000) and (520, 980) give (500, 970). Min throws on an empty list,
    /// so callers check the count first.
    /// </summary>
    private static ScPoint CreateTableOrigin(IReadOnlyList<ControlPoint> exportedPoints)
    {
        double basePoints = exportedPoints.Min(point => point.Easting);
        double baseN = exportedPoints.Min(point => point.Northing);
        return new ScPoint(basePoints, baseN - 10, 0);
    }

    private static string GetLayerName(SubscriptionStatus kind)
    {
        return kind switch
        {
            SubscriptionStatus.First => FixedControlLayer,
            SubscriptionStatus.FirstAlt => AdjustedControlLayer,
            _ => UnknownControlLayer
        };
    }

    private static string GetDisplayStyle(SubscriptionStatus kind)
    {
        if (kind != SubscriptionStatus.First)
        {
            return "GNSS Export";
        }

        return "GNSS Fixed";
    }

    /// <summary>
    /// Records the operation name, point number, status, RMS, solution and epochs. It also records
    /// latitude and longitude in the invariant CoordinateFormat, and the elevation under the height
    /// key. A null RMS is stored as the bare key.
    /// </summary>
    private static CadXData CreateControlPointXData(ControlPoint point, string origin = "ImportAdjustedControlsToCad")
    {
        return new CadXData
        {
            ApplicationName = GnssApplicationId,
            Items =
            [
                CadXDataItem.FromString($"{CadXDataKeys.Operation}{origin}"),
                CadXDataItem.FromString($"{CadXDataKeys.PointNumber}{point.PointNumber}"),
                CadXDataItem.FromString($"{CadXDataKeys.Status}{point.Status}"),
                CadXDataItem.FromString($"{CadXDataKeys.Rms}{FormatNumber(point.Rms)}"),
                CadXDataItem.FromString($"{CadXDataKeys.Solution}{point.Solution}"),
                CadXDataItem.FromString($"{CadXDataKeys.Epochs}{point.Epochs}"),
                CadXDataItem.FromString($"{CadXDataKeys.Latitude}{point.Latitude.ToString(GnssCadConstants.CoordinateFormat, CultureInfo.InvariantCulture)}"),
                CadXDataItem.FromString($"{CadXDataKeys.Longitude}{point.Longitude.ToString(GnssCadConstants.CoordinateFormat, CultureInfo.InvariantCulture)}"),
                CadXDataItem.FromString($"{CadXDataKeys.Height}{FormatNumber(point.Elevation)}")
            ]
        };
    }

    /// <summary>
    /// Writes two items: the operation tag that RemoveManagedEntities matches, and the entity's own
    /// text or station pair.
    /// </summary>
    private static CadXData CreateTableXData(string layerName, string text)
    {
        return new CadXData
        {
            ApplicationName = GnssApplicationId,
            Items =
            [
                CadXDataItem.FromString($"{CadXDataKeys.Operation}{layerName}"),
                CadXDataItem.FromString(text)
            ]
        };
    }

    /// <summary>
    /// Uses its own application name and literal key prefixes. The first ID item is a fixed export
    /// marker and the second holds the point number.
    /// </summary>
    private static CadXData CreatePointExportXData(ControlPoint point)
    {
        return new CadXData
        {
            ApplicationName = "GNSS_CONTROL_POINT",
            Items =
            [
                CadXDataItem.FromString("SOURCE:GNSS_CONTROL_POINT"),
                CadXDataItem.FromString("ID:GNSS_CONTROL_POINT_EXPORT"),
                CadXDataItem.FromString("TYPE:GNSS_CONTROL_POINT"),
                CadXDataItem.FromString($"ID:{point.PointNumber}"),
                CadXDataItem.FromString($"DESC:{point.Description}"),
                CadXDataItem.FromString($"E:{FormatNumber(point.Easting)}"),
                CadXDataItem.FromString($"N:{FormatNumber(point.Northing)}"),
                CadXDataItem.FromString($"{CadXDataKeys.Height}{FormatNumber(point.Elevation)}"),
                CadXDataItem.FromString("KOD:GNSS-EXPORT")
            ]
        };
    }

    /// <summary>
    /// Returns an empty string for null, so optional values leave an empty field instead of
    /// failing.
    /// </summary>
    private static string FormatNumber(double? value)
    {
        return value?.ToString(GnssCadConstants.HeightFormat, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// The invariant culture keeps a period as the decimal mark whatever the machine's locale.
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString(GnssCadConstants.HeightFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds name and three coordinates, with the name escaped and the numbers in HeightFormat.
    /// </summary>
    private static string BuildControlCsvRow(ControlPoint point)
    {
        return string.Join(',',
            EscapeCsv(point.PointNumber),
            FormatNumber(point.Easting),
            FormatNumber(point.Northing),
            FormatNumber(point.Elevation));
    }

    /// <summary>
    /// Null becomes empty. A value is quoted only when it contains a comma, a double quote or a
    /// line feed, and inner quotes are doubled, so a value of He said "hi" becomes "He said
    /// ""hi""".
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        value ??= string.Empty;
        if (!value.Contains(',', StringComparison.Ordinal) &&
            !value.Contains('"', StringComparison.Ordinal) &&
            !value.Contains('\n', StringComparison.Ordinal))
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }
}
