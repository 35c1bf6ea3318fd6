/*
 * Imports surveyed points from a .txt or .csv file into a CAD drawing. Each line is parsed by a
 * column format, and point descriptions are matched against a mapping catalog to pick layers,
 * symbol types and colors. Block references, label texts and linework polylines are then built for
 * the points. PrepareImport builds everything from a snapshot of the drawing's block definitions
 * and never touches the drawing, so it can run on a thread-pool thread. ApplyPreparedImport or its
 * async twin then pushes an undo snapshot and adds layers, definitions and entities, with the
 * async path marshalling those writes to the Avalonia UI thread. Block templates loaded from
 * support drawings are cached per instance under a lock.
 */
using System.Globalization;
using System.IO;
using Alignment;
using Avalonia.Threading;
using Boundary;
using CadImport;
using CadUndoCommands;
using Collections;
using Geometry;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Extensions;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.CAD.Text;
using GalriNor.App.Models.Survey;
using GalriNor.App.PointsList;
using GalriNor.App.Rendering.CAD;
using GalriNor.App.Services;
using GalriNor.App.Services.Survey;
using GalriNor.App.Utilities;

namespace App.Validation;

public sealed class TopoPointImporter
{
    /// <summary>
    /// XData application name written on imported point markers and linework;
    /// GetPointLayerCandidates and IsImportedBlockReference look for it when reading a drawing
    /// back.
    /// </summary>
    public const string ImportPointsCommand = "IMPORTPOINTS";
    public const string SeltaNoCommand = "SELTANO";
    public const string SpotHeightBlock = "SpotHt";
    /// <summary>
    /// Block name of the marker every imported point receives, and the name EnsureDefinition falls
    /// back to when a map code is blank.
    /// </summary>
    public const string Point3dCommand = "3DPOINT";
    /// <summary>
    /// Layer for all label texts; EnsureLayers creates it with color index 7 when the drawing lacks
    /// it.
    /// </summary>
    public const string PointLabelLayer = "Point_Label";
    private const int MaxParseErrors = 1000;
    /// <summary>
    /// Order in which GetNextUniqueColor hands color indices to new point layers; index 7 is absent
    /// because EnsureLayers keeps it for "-note" layers.
    /// </summary>
    private static readonly short[] DefaultColorPalette =
    [
        1,
        2,
        3,
        4,
        5,
        6,
        10,
        20,
        30,
        40,
        50,
        60,
        70,
        80,
        90,
        100
    ];
    private readonly SupportFileLocator _supportFileLocator;
    private readonly MappingFileService _mappingFileService;
    private readonly SupportDrawingResolver _supportDrawingResolver;
    private readonly SupportDrawingLoader _supportDrawingLoader;
    /// <summary>
    /// Guards _templateCache, because PrepareImport can run on a thread-pool thread through
    /// Task.Run.
    /// </summary>
    private readonly object _templateCacheGate = new();
    /// <summary>
    /// Keyed case-insensitively by block name; a null value records a name that yielded no
    /// template, so it is not resolved again by this instance.
    /// </summary>
    private readonly Dictionary<string, ScBlockDefinition?> _templateCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every dependency is optional; the mapping service is always built on the resolved locator,
    /// so it reads the same support files as the resolver.
    /// </summary>
    public TopoPointImporter(
        SupportFileLocator? supportFileLocator = null,
        SupportDrawingLoader? supportDrawingLoader = null,
        SupportDrawingResolver? supportDrawingResolver = null)
    {
        _supportFileLocator = supportFileLocator ?? SupportFileLocator.Shared;
        _mappingFileService = new MappingFileService(_supportFileLocator);
        _supportDrawingResolver = supportDrawingResolver ?? new SupportDrawingResolver(_supportFileLocator);
        _supportDrawingLoader = supportDrawingLoader ?? new SupportDrawingLoader(null);
    }

    /// <summary>
    /// Returns the names of the mapping files the service lists, in the service's order, behind a
    /// read-only wrapper.
    /// </summary>
    public IReadOnlyList<string> GetMappingNames()
    {
        var mappings = new List<string>();
        mappings.AddRange(_mappingFileService.ListMappingFiles().Select(item => item.Name));
        return new ListReadOnlyWrapper<string>(mappings);
    }

    /// <summary>
    /// Gathers mapping-name candidates from three sources into a case-insensitive set, so
    /// "planmap-4.0" and "PLANMAP-4.0" count once.
    /// </summary>
    public IReadOnlyList<string> GetPointLayerCandidates(CadDrawing drawing)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in drawing.Entities)
        {
            // Only references tagged by this importer are read; their "@PID:" items carry the
            // point group, so the groups of earlier imports show up as candidates, e.g. "@PID:
            // site1 " yields "site1".
            if (entity is ScBlockReference blockReference && blockReference.XData.ApplicationName.Equals(ImportPointsCommand, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var item in blockReference.XData.Items)
                {
                    var value = item.StringValue;
                    if (value?.StartsWith("@PID:", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        var definitionName = value["@PID:".Length..].Trim();
                        if (!string.IsNullOrWhiteSpace(definitionName))
                        {
                            names.Add(definitionName);
                        }
                    }
                }
            }
        }

        // Layer and block names holding a recognized token are normalized, e.g. a layer
        // "Area-PlanMap-B" contributes "PLANMAP-4.0".
        foreach (var layer in drawing.Layers.Layers)
        {
            if (IsCandidateMappingName(layer.Name))
            {
                names.Add(NormalizeMappingLayerName(layer.Name));
            }
        }

        foreach (var block in drawing.BlockDefinitions)
        {
            if (IsCandidateMappingName(block.Name))
            {
                names.Add(NormalizeMappingLayerName(block.Name));
            }
        }

        // A fixed default list is offered only when no source produced a name.
        if (names.Count == 0)
        {
            names.UnionWith(new ArrayReadOnlyList<string>(["SCHEMEMAP-2.2", "PLANMAP-4.0", "PLANMAP-3.3", "PLANMAP-4.2", "PLANMAP-3.33"]));
        }

        // Sorted case-insensitively so the list is stable for display.
        var sortedNames = new List<string>();
        sortedNames.AddRange(names.OrderBy(static item => item, StringComparer.OrdinalIgnoreCase));
        return new ListReadOnlyWrapper<string>(sortedNames);
    }

    /// <summary>
    /// Blank lines are skipped but still counted, so messages name the physical line. Duplicate
    /// point numbers compare case-insensitively ("P1" and "p1" collide); the later one is reported
    /// and dropped. The error cap is checked only after a thrown parse error, and it counts
    /// duplicate messages too. For example, with 3 duplicates already reported, the 7th failing
    /// line brings the count to 10, adds the omission note and stops reading.
    /// </summary>
    public ImportTopoPointsParseResult ParsePointFile(string pointFile, string pointFormat)
    {
        ValidatePointFile(pointFile);

        var points = new List<TopoPoint>();
        var errors = new List<string>();
        var seenPointNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var reader = new StreamReader(pointFile);
        var lineNumber = 0;
        // Sequence is assigned only to accepted points, so it numbers them 1..n in file order
        // without gaps; CreateLineworkPolylines orders polyline vertices by it.
        var sequence = 1;
        while (reader.ReadLine() is { } line)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                var record = ParseCsvLine(line, pointFormat);
                if (!seenPointNumbers.Add(record.PointNumber))
                {
                    errors.Add($"Line {lineNumber}: duplicated point number '{record.PointNumber}'.");
                    continue;
                }

                record.Sequence = sequence++;
                points.Add(record);
            }
            catch (Exception ex)
            {
                errors.Add($"Line {lineNumber}: {ex.Message}");
                if (errors.Count >= 10)
                {
                    errors.Add("More parse errors were omitted.");
                    break;
                }
            }
        }

        return new ImportTopoPointsParseResult(points, errors);
    }

    /// <summary>
    /// The overlay is cleared on the UI thread before any work. Block definitions are copied with
    /// ToList on the calling thread, so the background preparation never enumerates the drawing's
    /// live collection. Preparation then runs on the thread pool, and the result is applied back on
    /// the UI thread.
    /// </summary>
    public async Task<ImportTopoPointsExecutionResult> ImportTopoPointsAsync(
        CadDrawing drawing,
        ImportTopoPointsRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(request);

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Preparing point import.");
        await RunOnUiThreadAsync(() => drawing.TemporaryOverlays.ClearExtents(), cancellationToken);

        var blockSize = ResolveBlockSize(request);
        var existingDefinitions = drawing.BlockDefinitions.ToList();
        var preparation = await Task.Run(
            () => PrepareImport(request, blockSize, existingDefinitions, progress, cancellationToken),
            cancellationToken);

        return await ApplyPreparedImportAsync(drawing, request, preparation, progress, cancellationToken);
    }

    /// <summary>
    /// Same sequence as the async method but entirely on the caller's thread, which therefore must
    /// be allowed to modify the drawing.
    /// </summary>
    public ImportTopoPointsExecutionResult ImportTopoPoints(
        CadDrawing drawing,
        ImportTopoPointsRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(request);

        drawing.TemporaryOverlays.ClearExtents();
        var blockSize = ResolveBlockSize(request);
        var preparation = PrepareImport(request, blockSize, [.. drawing.BlockDefinitions], progress, cancellationToken);
        return ApplyPreparedImport(drawing, request, preparation, progress, cancellationToken);
    }

    /// <summary>
    /// Builds every entity and new definition without touching the drawing. When no point parsed,
    /// it returns an empty summary with a null overlay, and the apply step then only reports the
    /// parse errors.
    /// </summary>
    private TopoImportSummary PrepareImport(
        ImportTopoPointsRequest request,
        double blockSize,
        IReadOnlyList<ScBlockDefinition> existingDefinitions,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report("解析点位文件。");
        var parseResult = ParsePointFile(request.PointFile, request.PointFormat);
        progress?.Report("加载对应关系。");

        if (parseResult.Points.Count == 0)
        {
            return new TopoImportSummary(
                parseResult,
                [],
                [],
                [],
                0,
                0,
                Path.GetFileName(request.PointFile),
                null);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Mapping problems become warnings rather than exceptions, so a bad catalog still imports
        // points, all unmapped.
        var mappings = LoadMappings(request.MappingFile, out var mappingWarnings);
        ApplyMappings(parseResult.Points, request.PointGroup, mappings);

        var createdDefinitions = new List<ScBlockDefinition>();
        // When existing definitions share a name case-insensitively, the first one wins. The
        // dictionary also receives each new definition, so a name is resolved at most once per
        // import.
        var definitionMap = existingDefinitions
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static item => item.Key, static item => item.First(), StringComparer.OrdinalIgnoreCase);
        // The marker definition is ensured up front because every point references it.
        var pointDefinition = EnsureDefinition(definitionMap, createdDefinitions, Point3dCommand);
        var labelMode = CountEnabledLabelModes(request);
        // Capacity holds one marker plus one text per enabled label mode per point, e.g. 100
        // points with two modes gives 300. Mapped BLOCK points add a second reference beyond that.
        var entities = new List<ScEntity>(parseResult.Points.Count * (1 + labelMode));
        var createdPoints = 0;

        foreach (var point in parseResult.Points)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The marker carries the XData; the mapped symbol added below does not, so only
            // markers are found later by IsImportedBlockReference.
            entities.Add(CreatePointReference(pointDefinition, point, blockSize, true));
            AddPointLabels(point, request, blockSize, entities);

            if (point.HasMapping &&
                point.Type.Equals("BLOCK", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(point.Object))
            {
                var definition = EnsureDefinition(definitionMap, createdDefinitions, point.Object);
                entities.Add(CreatePointReference(definition, point, blockSize, false));
            }

            createdPoints++;
            // Progress is reported every 1000 points and at the last one, e.g. 2500 points reports
            // at 1000, 2000 and 2500.
            if (createdPoints == parseResult.Points.Count || createdPoints % 1000 == 0)
            {
                progress?.Report($"正在导入 {createdPoints:N0}/{parseResult.Points.Count:N0}");
            }
        }

        var lineworkCount = 0;
        // HasMapping can only be true when the catalog produced entries, so without mappings there
        // is no linework to build.
        if (mappings.Count > 0)
        {
            var lineworkPolylines = CreateLineworkPolylines(parseResult.Points);
            lineworkCount = lineworkPolylines.Count;
            entities.AddRange(lineworkPolylines);
        }

        return new TopoImportSummary(
            parseResult,
            mappingWarnings,
            createdDefinitions,
            entities,
            createdPoints,
            lineworkCount,
            Path.GetFileName(request.PointFile),
            CreateImportedPointExtentsOverlay(
                parseResult.Points,
                blockSize));
    }

    /// <summary>
    /// All drawing writes happen in one UI-thread callback, so the undo snapshot, layers,
    /// definitions and entities are applied together. The zoom result comes back through the
    /// captured variable.
    /// </summary>
    private async Task<ImportTopoPointsExecutionResult> ApplyPreparedImportAsync(
        CadDrawing drawing,
        ImportTopoPointsRequest request,
        TopoImportSummary preparation,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // With nothing parsed, no undo entry is pushed and only the parse errors are returned.
        if (preparation.Parse.Points.Count == 0)
        {
            return ImportTopoPointsExecutionResult.FromParseWarnings(preparation.Parse.Errors);
        }

        progress?.Report("Preparing CAD overlay.");
        var zoomed = false;
        await RunOnUiThreadAsync(() =>
        {
            ApplyDrawingMutation(drawing, preparation);
            drawing.AddEntities(preparation.Entities);
            ApplyDrawingState(drawing, preparation);
            zoomed = ApplyPresentation(drawing, request);
        }, cancellationToken);

        // Resolved again from the current rendering option, so the result reports the overlay only
        // when it is actually shown.
        var displayedOverlay = ResolveDisplayedImportedPointExtentsOverlay(drawing, preparation);
        return CreateExecutionResult(
            preparation,
            displayedOverlay,
            zoomed,
            progress);
    }

    /// <summary>
    /// Synchronous mirror of ApplyPreparedImportAsync; cancellation is checked once, before the
    /// first change to the drawing.
    /// </summary>
    private static ImportTopoPointsExecutionResult ApplyPreparedImport(
        CadDrawing drawing,
        ImportTopoPointsRequest request,
        TopoImportSummary preparation,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (preparation.Parse.Points.Count == 0)
        {
            return ImportTopoPointsExecutionResult.FromParseWarnings(preparation.Parse.Errors);
        }

        cancellationToken.ThrowIfCancellationRequested();

        ApplyDrawingMutation(drawing, preparation);
        drawing.AddEntities(preparation.Entities);

        ApplyDrawingState(drawing, preparation);
        var zoomed = ApplyPresentation(drawing, request);
        var displayedOverlay = ResolveDisplayedImportedPointExtentsOverlay(drawing, preparation);
        return CreateExecutionResult(preparation, displayedOverlay, zoomed, progress);
    }

    /// <summary>
    /// The undo snapshot is pushed before any change, so undoing restores the pre-import entities,
    /// layers, current layer and block definitions. Layers and definitions are added here, before
    /// the caller adds the entities that refer to them.
    /// </summary>
    private static void ApplyDrawingMutation(
        CadDrawing drawing,
        TopoImportSummary preparation)
    {
        drawing.TemporaryOverlays.ClearExtents();
        drawing.PushUndo(new FullCadUndoAction(
            "导入点位",
            drawing.Entities,
            drawing.Layers.Layers,
            drawing.CurrentLayerName,
            drawing.BlockDefinitions));

        EnsureLayers(drawing, preparation.Parse.Points);
        foreach (var definition in preparation.Definitions)
        {
            drawing.AddBlockDefinition(definition);
        }
    }

    private static void ApplyDrawingState(
        CadDrawing drawing,
        TopoImportSummary preparation)
    {
        // The selection is told about the new entity set before the overlay and dirty flag are
        // updated.
        drawing.Selection.NotifyEntitySetChanged(drawing.Entities);

        var displayedOverlay = ResolveDisplayedImportedPointExtentsOverlay(drawing, preparation);
        if (displayedOverlay is not null)
        {
            // The overlay's fill, line and text colors are warmed in the palette cache before the
            // overlay is set for display.
            CadRenderThemePalette.WarmColorCache(
            [
                CadColorValues.ImportedPointPinkFill,
                CadColorValues.ImportedPointPinkLine,
                CadColorValues.ImportedPointPinkText
            ]);
            drawing.TemporaryOverlays.SetExtents(displayedOverlay);
        }

        drawing.MarkDirty();
    }

    /// <summary>
    /// Yields the prepared overlay only while the drawing's rendering option is on, otherwise null.
    /// </summary>
    private static ImportedPointsExtentsOverlay? ResolveDisplayedImportedPointExtentsOverlay(
        CadDrawing drawing,
        TopoImportSummary preparation)
        => drawing.RenderingOptions.ShowImportedPointExtentsOverlay
            ? preparation.ImportedPointsOverlay
            : null;

    /// <summary>
    /// Sends the final progress message and copies the summary's counts, errors and warnings into
    /// the result.
    /// </summary>
    private static ImportTopoPointsExecutionResult CreateExecutionResult(
        TopoImportSummary preparation,
        ImportedPointsExtentsOverlay? displayedOverlay,
        bool zoomed,
        IProgress<string>? progress)
    {
        progress?.Report($"已完成 CAD 更新: {preparation.CreatedPoints} 点。");
        return new ImportTopoPointsExecutionResult(
            preparation.Parse.Points.Count,
            preparation.CreatedPoints,
            preparation.LineworkCount,
            preparation.CreatedEntityCount,
            preparation.Parse.Errors,
            preparation.MappingWarnings,
            preparation.SourceFileName,
            displayedOverlay,
            zoomed);
    }
    
    /// <summary>
    /// Zooms only when asked and when both canvas dimensions are positive; the drawing's
    /// GetSelectionBounds must also yield bounds. A margin of 40 is passed to FitToBounds.
    /// </summary>
    private static bool ApplyPresentation(CadDrawing drawing, ImportTopoPointsRequest request)
    {
        if (!request.ZoomExtentsAfterImport || request.CanvasWidth <= 0 || request.CanvasHeight <= 0)
        {
            return false;
        }

        if (drawing.GetSelectionBounds() is not { } bounds)
        {
            return false;
        }

        drawing.Viewport.FitToBounds(bounds, request.CanvasWidth, request.CanvasHeight, 40);
        return true;
    }

    /// <summary>
    /// Takes the bounds over Easting and Northing, e.g. points (10,20) and (30,5) give min (10,5),
    /// max (30,20) and center (20,12.5). Math.Min and Math.Max propagate NaN, so one NaN or
    /// infinite coordinate fails the finiteness check and no overlay is made. Block size is floored
    /// at 0.001.
    /// </summary>
    private static ImportedPointsExtentsOverlay? CreateImportedPointExtentsOverlay(
        IReadOnlyList<TopoPoint> points,
        double blockSize)
    {
        if (points.Count == 0)
        {
            return null;
        }

        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var point in points)
        {
            minX = Math.Min(minX, point.Easting);
            minY = Math.Min(minY, point.Northing);
            maxX = Math.Max(maxX, point.Easting);
            maxY = Math.Max(maxY, point.Northing);
        }

        if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
        {
            return null;
        }

        return new ImportedPointsExtentsOverlay(
            minX,
            minY,
            maxX,
            maxY,
            new ScPoint((minX + maxX) / 2d, (minY + maxY) / 2d, 0),
            points.Count,
            Math.Max(blockSize, 0.001))
        {
            SamplePoints = CreateOverlaySamplePoints(points)
        };
    }

    /// <summary>
    /// Adapter over imported points; a point with a non-finite coordinate becomes null and is left
    /// out of the samples.
    /// </summary>
    private static IReadOnlyList<ScPoint> CreateOverlaySamplePoints(IReadOnlyList<TopoPoint> points)
    {
        return CreateOverlaySamplePoints(
            points.Count,
            index =>
            {
                var point = points[index];
                if (!double.IsFinite(point.Easting) || !double.IsFinite(point.Northing))
                {
                    return null;
                }

                return new ScPoint(point.Easting, point.Northing, 0);
            });
    }

    private static IReadOnlyList<ScPoint> CreateOverlaySamplePoints(IReadOnlyList<ScPoint> points)
    {
        return CreateOverlaySamplePoints(
            points.Count,
            index => points[index]);
    }

    /// <summary>
    /// Thins the points to about 1500 samples with a fixed stride of ceil(count/1500), at least 1.
    /// For example, 4000 points gives stride 3, indices 0, 3, ... 3999, and 1334 samples. With 1500
    /// or fewer points every point is taken, minus any the getter turns into null.
    /// </summary>
    private static IReadOnlyList<ScPoint> CreateOverlaySamplePoints(int pointCount, Func<int, ScPoint?> getPoint)
    {
        if (pointCount == 0)
        {
            return [];
        }

        const int maxSamplePoints = 1500;
        var stride = Math.Max(1, (int)Math.Ceiling(pointCount / (double)maxSamplePoints));
        var samples = new List<ScPoint>(Math.Min(pointCount, maxSamplePoints));
        for (var index = 0; index < pointCount; index += stride)
        {
            if (getPoint(index) is { } point)
            {
                samples.Add(point);
            }
        }

        return samples;
    }

    /// <summary>
    /// Rebuilds the overlay from the importer's markers already in the drawing, e.g. after the
    /// drawing has been reloaded. The block size is the largest absolute scale factor among those
    /// markers, which CreatePointReference set from the import's block size. Nothing happens when
    /// the option is off or no marker is found, and the overlay is set only when it reports itself
    /// valid.
    /// </summary>
    public static void ShowBlockExtentsOverlay(CadDrawing drawing)
    {
        if (!drawing.RenderingOptions.ShowImportedPointExtentsOverlay)
        {
            return;
        }

        var points = new List<ScPoint>();
        var blockSize = 0d;
        foreach (var entity in drawing.Entities)
        {
            if (entity is not ScBlockReference blockReference || !IsImportedBlockReference(blockReference))
            {
                continue;
            }

            points.Add(blockReference.InsertionPoint);
            blockSize = Math.Max(blockSize, Math.Abs(blockReference.ScaleFactor));
        }

        if (points.Count == 0)
        {
            return;
        }

        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var point in points)
        {
            minX = Math.Min(minX, point.PreciseX);
            minY = Math.Min(minY, point.PreciseY);
            maxX = Math.Max(maxX, point.PreciseX);
            maxY = Math.Max(maxY, point.PreciseY);
        }

        if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
        {
            return;
        }

        var overlay = new ImportedPointsExtentsOverlay(
            minX,
            minY,
            maxX,
            maxY,
            new ScPoint((minX + maxX) / 2d, (minY + maxY) / 2d, 0),
            points.Count,
            Math.Max(blockSize, 0.001))
        {
            SamplePoints = CreateOverlaySamplePoints(points)
        };

        if (overlay.IsValid)
        {
            drawing.TemporaryOverlays.SetExtents(overlay);
        }
    }

    public static bool IsImportedBlockReference(ScBlockReference reference)
    {
        return reference.BlockName.Equals(Point3dCommand, StringComparison.OrdinalIgnoreCase) &&
               reference.XData.ApplicationName.Equals(ImportPointsCommand, StringComparison.OrdinalIgnoreCase) &&
               reference.XData.Items.Any(item => item.StringValue?.StartsWith("@CODE:", StringComparison.OrdinalIgnoreCase) ??
                                                false);
    }

    /// <summary>
    /// Runs inline when already on the UI thread, otherwise posts to the dispatcher and awaits;
    /// cancellation is observed only before dispatch.
    /// </summary>
    private static async Task RunOnUiThreadAsync(Action action, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(action);
    }

    /// <summary>
    /// Reads MarkerDiameter, merging the preferences with the nod data when given and otherwise
    /// reading only the file, with 1000 as the fallback. The value is multiplied by 1.5 and divided
    /// by 1000: the default gives 1.5, and 200 gives 0.3. If the product overflows to infinity, 1.5
    /// is returned.
    /// </summary>
    public static double GetNodBlockSize(
        CadNodSidecarData? nodData,
        SupportFileLocator? supportFileLocator = null)
    {
        var markerSizeMm = ReadDoubleSetting(nodData is null
            ? (IReadOnlyDictionary<string, string>)PreferencesSidecar.ReadPreferencesFile(supportFileLocator)
            : PreferencesSidecar.LoadMergedPreferences(nodData, supportFileLocator), "MarkerDiameter", 1000d) * 1.5;
        var markerSizeModelUnits = markerSizeMm / 1000d;
        return double.IsFinite(markerSizeModelUnits) && markerSizeModelUnits > 0
            ? Math.Max(markerSizeModelUnits, 0.001)
            : 1.5d;
    }

    /// <summary>
    /// A blank name or the spot-height token means no catalog: empty result and no warnings. A read
    /// failure also yields an empty result, plus one warning.
    /// </summary>
    private IReadOnlyDictionary<string, PointRecord> LoadMappings(
        string? mappingFile,
        out IReadOnlyList<string> warnings)
    {
        var warningItems = new List<string>();
        var results = new Dictionary<string, PointRecord>(StringComparer.OrdinalIgnoreCase);
        warnings = warningItems;

        if (string.IsNullOrWhiteSpace(mappingFile) ||
            mappingFile.Equals(MappingFileService.SpotHeightTokenValue, StringComparison.OrdinalIgnoreCase))
        {
            return results;
        }

        MappingFileReadResult catalogEntry;
        try
        {
            catalogEntry = _mappingFileService.ReadMappingFile(mappingFile);
        }
        catch (FileNotFoundException)
        {
            warningItems.Add($"Mapping catalog entry not found: {mappingFile}");
            return results;
        }
        catch (Exception ex)
        {
            warningItems.Add($"Failed to read mapping catalog: {ex.Message}");
            return results;
        }

        foreach (var item in catalogEntry.Entries)
        {
            var record = new PointRecord(
                item.Code,
                item.Layer,
                item.Type,
                item.Object,
                item.Tinable,
                item.Color);
            // Codes compare case-insensitively, so a later entry with the same code replaces an
            // earlier one.
            results[record.Code] = record;
        }

        foreach (var warning in catalogEntry.Warnings)
        {
            warningItems.Add(warning);
        }

        return results;
    }

    /// <summary>
    /// Every point gets the trimmed group, or "newpoints" when it is blank. Descriptions are looked
    /// up with the dictionary's own comparer. For example, group " Site " and mapped description
    /// "TREE" gives layer "Site-TREE"; an unmapped point goes to "Site-note" as a BLOCK of 3DPOINT
    /// with BYLAYER color.
    /// </summary>
    private static void ApplyMappings(
        IReadOnlyList<TopoPoint> points,
        string pointGroup,
        IReadOnlyDictionary<string, PointRecord> mappings)
    {
        var effectivePointGroup = string.IsNullOrWhiteSpace(pointGroup)
            ? "newpoints"
            : pointGroup.Trim();
        foreach (var point in points)
        {
            point.PointGroup = effectivePointGroup;
            if (!string.IsNullOrWhiteSpace(point.Description) &&
                mappings.TryGetValue(point.Description, out var mapping))
            {
                point.Layer = effectivePointGroup + "-" + point.Description;
                point.Type = mapping.Type;
                point.Object = mapping.Object;
                point.Tinable = mapping.Tinable;
                point.Color = mapping.Color;
                point.HasMapping = true;
            }
            else
            {
                point.Layer = effectivePointGroup + "-note";
                point.Type = "BLOCK";
                point.Object = "3DPOINT";
                point.Tinable = true;
                point.Color = "BYLAYER";
                point.HasMapping = false;
            }
        }
    }

    /// <summary>
    /// Inserts at (Easting, Northing, 0); elevation is kept in the XData, not in Z. Scale is the
    /// block size floored at 0.001, and the color comes from ResolveEntityColor.
    /// </summary>
    private static ScBlockReference CreatePointReference(
        ScBlockDefinition definition,
        TopoPoint point,
        double blockSize,
        bool includeMetadata)
    {
        var reference = new ScBlockReference(
            definition,
            new ScPoint(point.Easting, point.Northing, 0),
            (float)Math.Max(blockSize, 0.001),
            0,
            point.Layer,
            ResolveEntityColor(point),
            "BYLAYER",
            -1);
        if (includeMetadata)
        {
            reference.SetXData(CreatePointReferenceXData(point));
        }

        return reference;
    }

    /// <summary>
    /// Text height is half the block size, the x offset twice the block size, and line spacing 1.5
    /// times the text height. The stack is centered on the northing: with block size 1 and three
    /// modes, texts sit at N+0.75, N and N-0.75. The description mode counts toward centering even
    /// when a point has no description text.
    /// </summary>
    private static void AddPointLabels(TopoPoint point, ImportTopoPointsRequest request, double blockSize, List<ScEntity> entities)
    {
        var textHeight = blockSize * 0.5;
        var pointOffset = blockSize * 2;
        var lineSpacing = textHeight * 1.5;
        var labelCount = CountEnabledLabelModes(request);
        if (labelCount == 0)
        {
            return;
        }

        var currentY = point.Northing + (labelCount - 1) * lineSpacing / 2;

        if (request.LabelPointNumber)
        {
            entities.Add(CreatePointText(point, currentY, pointOffset, textHeight, point.PointNumber));
            currentY -= lineSpacing;
        }

        if (request.LabelElevation)
        {
            // Elevation is formatted with the shared three-decimal format and the invariant
            // culture, so labels do not vary with locale.
            entities.Add(CreatePointText(point, currentY, pointOffset, textHeight, point.Elevation.ToString(CadTextFormatter.Number3, CultureInfo.InvariantCulture)));
            currentY -= lineSpacing;
        }

        if (request.LabelDescription && !string.IsNullOrWhiteSpace(point.Description))
        {
            entities.Add(CreatePointText(point, currentY, pointOffset, textHeight, point.Description!));
        }
    }

    /// <summary>
    /// Returns 0 to 3, used for the entity capacity and for centering the label stack.
    /// </summary>
    private static int CountEnabledLabelModes(ImportTopoPointsRequest request)
    {
        var labelCount = 0;
        if (request.LabelPointNumber)
        {
            labelCount++;
        }

        if (request.LabelElevation)
        {
            labelCount++;
        }

        if (request.LabelDescription)
        {
            labelCount++;
        }

        return labelCount;
    }

    /// <summary>
    /// Text sits to the right of the point by xOffset on the label layer, with height floored at
    /// 0.001.
    /// </summary>
    private static ScDText CreatePointText(TopoPoint point, double y, double xOffset, double height, string text)
    {
        return new ScDText(
            new ScPoint(point.Easting + xOffset, y, 0),
            text,
            (float)Math.Max(height, 0.001),
            PointLabelLayer,
            "BYLAYER",
            "BYLAYER",
            -1,
            null);
    }

    private static IReadOnlyList<ScPolyline> CreateLineworkPolylines(IReadOnlyList<TopoPoint> points)
    {
        var lines = new List<ScPolyline>();
        var groups = points
            .Where(item => item.HasMapping && item.Type.Equals("LINE", StringComparison.OrdinalIgnoreCase))
            .Where(item => !string.IsNullOrWhiteSpace(item.Description))
            .GroupBy(item => (item.PointGroup, Description: item.Description!));

        foreach (var group in groups)
        {
            if (group.Count() <= 1)
            {
                continue;
            }

            var orderedGroup = group.OrderBy(item => item.Sequence ?? int.MaxValue).ToList();
            var vertices = orderedGroup
                .Select(item => new ScPoint(item.Easting, item.Northing, 0));
            var polyline = new ScPolyline(
                vertices,
                $"{group.Key.PointGroup}-{group.Key.Description}",
                "BYLAYER",
                "BYLAYER",
                -1,
                false,
                0,
                null,
                null);
            polyline.SetXData(CreateLineworkXData(group.Key.Description, orderedGroup));
            lines.Add(polyline);
        }

        return lines;
    }

    private static CadXData CreatePointReferenceXData(TopoPoint point)
    {
        var data = new CadXData
        {
            ApplicationName = ImportPointsCommand,
            Items =
            [
                CadXDataItem.FromString($"@PID:{point.PointGroup}"),
                CadXDataItem.FromString($"@PTYPE:{point.Type}"),
                CadXDataItem.FromString($"@TINABLE:{point.Tinable}"),
                CadXDataItem.FromString($"@CODE:{point.PointNumber}"),
                CadXDataItem.FromString($"@DESC:{point.Description}"),
                CadXDataItem.FromDouble(point.Elevation)
            ]
        };

        if (point.HasMapping)
        {
            data.Items.Add(CadXDataItem.FromString($"@OBJ:{point.Object}"));
            data.Items.Add(CadXDataItem.FromString($"@COLOR:{point.Color}"));
        }

        return data;
    }

    /// <summary>
    /// TINABLE comes from the first vertex, or true for an empty group. The timestamp uses local
    /// time. Then one code/elevation pair follows per vertex, in polyline order.
    /// </summary>
    private static CadXData CreateLineworkXData(string description, IReadOnlyList<TopoPoint> orderedGroup)
    {
        var data = new CadXData
        {
            ApplicationName = ImportPointsCommand,
            Items =
            [
                CadXDataItem.FromString($"@TINABLE:{orderedGroup.FirstOrDefault()?.Tinable ?? true}"),
                CadXDataItem.FromString($"@DESC:{description}"),
                CadXDataItem.FromString("@PTYPE:LINE"),
                CadXDataItem.FromString($"@TIMESTAMP:{DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            ]
        };

        foreach (var point in orderedGroup)
        {
            data.Items.Add(CadXDataItem.FromString($"@CODE:{point.PointNumber}"));
            data.Items.Add(CadXDataItem.FromDouble(point.Elevation));
        }

        return data;
    }

    /// <summary>
    /// A blank code becomes 3DPOINT, and the code is trimmed before a case-insensitive lookup.
    /// 3DPOINT always uses the drawn symbol; any other name tries the support drawings first. New
    /// definitions go into both collections, so later points reuse them and the apply step adds
    /// them to the drawing.
    /// </summary>
    private ScBlockDefinition EnsureDefinition(
        Dictionary<string, ScBlockDefinition> drawingDefinitions,
        List<ScBlockDefinition> createdDefinitions,
        string mapCode)
    {
        mapCode = string.IsNullOrWhiteSpace(mapCode) ? Point3dCommand : mapCode.Trim();

        if (drawingDefinitions.TryGetValue(mapCode, out var existing))
        {
            return existing;
        }

        ScBlockDefinition created;
        if (!mapCode.Equals(Point3dCommand, StringComparison.OrdinalIgnoreCase))
        {
            created = TryLoadMappedBlockDefinition(mapCode) ?? CreateSymbolFallbackDefinition(mapCode);
        }
        else
        {
            created = CreateSymbolFallbackDefinition(mapCode);
        }

        drawingDefinitions[created.Name] = created;
        createdDefinitions.Add(created);
        return created;
    }

    /// <summary>
    /// A cached null returns null at once without retrying. The lock is released while loading, so
    /// concurrent calls for one name can each load, and the later result stays cached. The async
    /// load is waited on synchronously.
    /// </summary>
    private ScBlockDefinition? TryLoadMappedBlockDefinition(string blockName)
    {
        lock (_templateCacheGate)
        {
            if (_templateCache.TryGetValue(blockName, out var cached))
            {
                return cached?.Clone();
            }
        }

        ScBlockDefinition? result = null;
        try
        {
            var repoDefinition = _supportDrawingResolver.ResolveSupportDrawing(blockName);
            if (!repoDefinition.Exists)
            {
                return CacheTemplate(blockName, result);
            }

            var loadResult = _supportDrawingLoader.LoadAsync(repoDefinition, default)
                .GetAwaiter()
                .GetResult();
            // A definition with the requested name is preferred. Otherwise all entities of the
            // loaded drawing are wrapped in a new definition with its base point at the origin.
            var matchingDefinition = loadResult.BlockDefinitions.FirstOrDefault(item =>
                item.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase));
            if (matchingDefinition is not null)
            {
                result = matchingDefinition;
                return CacheTemplate(blockName, result);
            }

            if (loadResult.Entities.Count > 0)
            {
                result = new ScBlockDefinition(
                    blockName,
                    new ScPoint(0, 0, 0),
                    loadResult.Entities,
                    "Source DWG block: " + Path.GetFileName(loadResult.SourceFilePath),
                    CadColorFormatter.DefaultLayerColorHex,
                    true,
                    null);
            }
        }
        catch
        {
            // Ignore template loading failures and fall back to symbol geometry.
        }

        // Reached after a missing match or any exception, so a null is cached and that name is not
        // tried again by this instance.
        return CacheTemplate(blockName, result);
    }

    /// <summary>
    /// The cache keeps the result of one Clone() call and the caller receives the result of
    /// another, so the two never hold the same returned reference.
    /// </summary>
    private ScBlockDefinition? CacheTemplate(string blockName, ScBlockDefinition? definition)
    {
        lock (_templateCacheGate)
        {
            _templateCache[blockName] = definition?.Clone();
        }

        return definition?.Clone();
    }

    /// <summary>
    /// Chooses a symbol by substring of the lowercased name: "tree" gives a circle of radius 1.5,
    /// "tower" a square with corners at ±1.5, and anything else the default cross-in-circle. Names
    /// containing "tower2" also contain "tower", so they take the square branch.
    /// </summary>
    private static ScBlockDefinition CreateSymbolFallbackDefinition(string name)
    {
        var lower = name.ToLowerInvariant();
        var entities = new List<ScEntity>();
        if (lower.Contains("tree", StringComparison.Ordinal))
        {
            entities.Add(new ScCircle(new ScPoint(0, 0, 0), 1.5f, "0", ImportedPointExtentsOverlayResolver.LayerName, "BYLAYER", -1));
        }
        else if (lower.Contains("tower", StringComparison.Ordinal))
        {
            entities.Add(new ScPolyline([
                new ScPoint(-1.5, -1.5, 0),
                new ScPoint(1.5, -1.5, 0),
                new ScPoint(1.5, 1.5, 0),
                new ScPoint(-1.5, 1.5, 0)
            ], "0", ImportedPointExtentsOverlayResolver.LayerName, "BYLAYER", -1, true, 0, null, null));
        }
        else if (lower.Contains("tower2", StringComparison.Ordinal))
        {
            entities.Add(new ScPolyline([
                new ScPoint(0, 1.5, 0),
                new ScPoint(-1.5, -1.5, 0),
                new ScPoint(1.5, -1.5, 0)
            ], "0", ImportedPointExtentsOverlayResolver.LayerName, "BYLAYER", -1, true, 0, null, null));
        }
        else
        {
            entities.AddRange(CreateDefaultSymbol());
        }

        return new ScBlockDefinition(
            name,
            new ScPoint(0, 0, 0),
            entities,
            name.Equals(Point3dCommand, StringComparison.OrdinalIgnoreCase) ? "Point marker" : "Balloon",
            CadColorFormatter.DefaultLayerColorHex,
            true,
            null);
    }

    private static IReadOnlyList<ScEntity> CreateDefaultSymbol()
    {
        return
        [
            new ScCircle(new ScPoint(0, 0, 0), 1.0f, "0", ImportedPointExtentsOverlayResolver.LayerName, "BYLAYER", -1),
            new ScLine(new ScPoint(-1.5, 0, 0), new ScPoint(1.5, 0, 0), "0", ImportedPointExtentsOverlayResolver.LayerName, "BYLAYER", -1),
            new ScLine(new ScPoint(0, -1.5, 0), new ScPoint(0, 1.5, 0), "0", ImportedPointExtentsOverlayResolver.LayerName, "BYLAYER", -1)
        ];
    }

    /// <summary>
    /// Creates only missing layers, one per distinct name, since a layer added for one point is
    /// found for the next. usedColors is local to the call, so colors are unique only among layers
    /// created here. For example, new layers "g-TREE", "g-note" and "g-FENCE" in that order get 1,
    /// 7 and 2.
    /// </summary>
    private static void EnsureLayers(CadDrawing drawing, IReadOnlyList<TopoPoint> points)
    {
        var usedColors = new HashSet<short>();

        foreach (var point in points)
        {
            if (drawing.Layers.FindLayer(point.Layer) is null)
            {
                var colorIndex = point.Layer.EndsWith("-note", StringComparison.OrdinalIgnoreCase) ? (short)7 : GetNextUniqueColor(usedColors);
                drawing.Layers.AddOrUpdateLayer(new CadLayer(point.Layer, ToHexColor(colorIndex), "BYLAYER", -1));
            }
        }

        if (drawing.Layers.FindLayer(PointLabelLayer) is null)
        {
            drawing.Layers.AddOrUpdateLayer(new CadLayer(PointLabelLayer, ToHexColor(7), "BYLAYER", -1));
        }
    }

    private static TopoPoint ParseCsvLine(string line, string pointFormat)
    {
        // Fields are split on every comma and trimmed, so a value cannot itself contain a comma.
        // Columns beyond those a format reads are ignored.
        var parts = line.Split(',').Select(static item => item.Trim()).ToArray();
        // The format compares case-insensitively; a null format becomes empty and falls to the
        // unsupported case.
        var format = (pointFormat ?? string.Empty).Trim().ToUpperInvariant();
        var record = new TopoPoint();

        switch (format)
        {
            // Example: "P1, 100.5, 200.25, 12.3, TREE" under NEZ gives Northing 100.5, Easting
            // 200.25, Elevation 12.3 and Description "TREE".
            case "NEZ":
                EnsureMinimumParts(parts, 5, format);
                record.PointNumber = parts[0];
                record.Northing = ParseDouble(parts[1], "Northing");
                record.Easting = ParseDouble(parts[2], "Easting");
                record.Elevation = ParseDouble(parts[3], "Elevation");
                record.Description = parts[4];
                break;

            case "ENZ":
                EnsureMinimumParts(parts, 5, format);
                record.PointNumber = parts[0];
                record.Easting = ParseDouble(parts[1], "Easting");
                record.Northing = ParseDouble(parts[2], "Northing");
                record.Elevation = ParseDouble(parts[3], "Elevation");
                record.Description = parts[4];
                break;

            // Two-coordinate formats leave Elevation and Description at the TopoPoint defaults.
            case "NE":
                EnsureMinimumParts(parts, 3, format);
                record.PointNumber = parts[0];
                record.Northing = ParseDouble(parts[1], "Northing");
                record.Easting = ParseDouble(parts[2], "Easting");
                break;

            case "EN":
                EnsureMinimumParts(parts, 3, format);
                record.PointNumber = parts[0];
                record.Easting = ParseDouble(parts[1], "Easting");
                record.Northing = ParseDouble(parts[2], "Northing");
                break;

            default:
                throw new FormatException($"Unsupported point format '{format}'.");
        }

        if (string.IsNullOrWhiteSpace(record.PointNumber))
        {
            throw new FormatException("Point number cannot be empty.");
        }

        return record;
    }

    /// <summary>
    /// Throws before the file is opened; the extension check is case-insensitive, so ".CSV" is
    /// accepted.
    /// </summary>
    private static void ValidatePointFile(string? pointFile)
    {
        if (string.IsNullOrWhiteSpace(pointFile))
        {
            throw new FileNotFoundException("Point file path is null or empty.");
        }

        if (!File.Exists(pointFile))
        {
            throw new FileNotFoundException("Point file does not exist.", pointFile);
        }

        var extension = Path.GetExtension(pointFile);
        if (!extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Point file must be .txt or .csv.");
        }
    }

    private static void EnsureMinimumParts(string[] parts, int minimumCount, string format)
    {
        if (parts.Length < minimumCount)
        {
            throw new FormatException($"Expected {minimumCount} columns for format '{format}', but found {parts.Length}");
        }
    }

    private static double ParseDouble(string text, string fieldName)
    {
        text = text.Trim();

        // The invariant culture with any number style is tried first, then the current culture.
        if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
        {
            return result;
        }

        if (double.TryParse(text, out result))
        {
            return result;
        }

        throw new FormatException($"Invalid {fieldName} '{text}'.");
    }

    /// <summary>
    /// The current culture is tried first here, then the invariant one. Zero or a negative value
    /// returns false, e.g. "0" makes ResolveBlockSize use the preferences size.
    /// </summary>
    private static bool TryParsePositiveDouble(string? value, out double result)
    {
        value = (value ?? string.Empty).Trim();
        return (double.TryParse(value, out result) ||
                double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result)) &&
               result > 0;
    }

    /// <summary>
    /// Uses the request's block-size text when it parses to a positive number, otherwise the size
    /// derived from the marker-diameter preference.
    /// </summary>
    private static double ResolveBlockSize(ImportTopoPointsRequest request)
    {
        return TryParsePositiveDouble(request.BlockSize, out var parsedBlockSize)
            ? parsedBlockSize
            : GetNodBlockSize(request.NodData, null);
    }

    /// <summary>
    /// A missing key, an unparsable value, a non-finite value or a value of 0 or less all yield the
    /// fallback.
    /// </summary>
    private static double ReadDoubleSetting(
        IReadOnlyDictionary<string, string> data,
        string key,
        double fallback)
    {
        if (data.TryGetValue(key, out var rawValue) &&
            (double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
             double.TryParse(rawValue, out value)) &&
            double.IsFinite(value) &&
            value > 0)
        {
            return value;
        }

        return fallback;
    }

    /// <summary>
    /// Only mapped points with an integer color get an explicit color, clamped to 1..255. For
    /// example, "3" gives green, "300" gives "255.000", and "red" or "BYLAYER" stays BYLAYER.
    /// </summary>
    private static string ResolveEntityColor(TopoPoint point)
    {
        if (point.HasMapping &&
            !string.IsNullOrWhiteSpace(point.Color) &&
            !point.Color.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(point.Color, NumberStyles.Integer, CultureInfo.InvariantCulture, out var colorIndex))
        {
            return ToHexColor((short)Math.Clamp(colorIndex, 1, 255));
        }

        return "BYLAYER";
    }

    /// <summary>
    /// HashSet.Add returns false for a color already handed out, so each palette color is used once
    /// per EnsureLayers call.
    /// </summary>
    private static short GetNextUniqueColor(HashSet<short> usedColors)
    {
        foreach (var color in DefaultColorPalette)
        {
            if (usedColors.Add(color))
            {
                return color;
            }
        }

        // After the palette, indices 1..254 are scanned, skipping 7; when all are used, 1 is
        // returned.
        for (short i = 1; i < 255; i++)
        {
            if (i != 7 && usedColors.Add(i))
            {
                return i;
            }
        }

        return 1;
    }

    /// <summary>
    /// Case-insensitive substring test on the lowercased name.
    /// </summary>
    private static bool IsCandidateMappingName(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("planmap", StringComparison.Ordinal) ||
               lower.Contains("schememap", StringComparison.Ordinal) ||
               lower.Contains("schememapmay", StringComparison.Ordinal) ||
               lower.Contains("spot height", StringComparison.Ordinal);
    }

    private static string NormalizeMappingLayerName(string name)
    {
        var lower = name.ToLowerInvariant();
        // "schememapmay" is tested before "schememap" because it contains it. For example,
        // "SchemeMapMay" gives "SCHEMEMAP-2.2", while "Area SCHEMEMAP" gives "PLANMAP-4.0".
        if (lower.Contains("schememapmay", StringComparison.Ordinal))
        {
            return "SCHEMEMAP-2.2";
        }

        if (lower.Contains("schememap", StringComparison.Ordinal) ||
            lower.Contains("planmap", StringComparison.Ordinal))
        {
            return "PLANMAP-4.0";
        }

        if (lower.Contains("spot height", StringComparison.Ordinal))
        {
            return "SpotHt";
        }

        if (lower.Contains("plan map", StringComparison.Ordinal))
        {
            return "PLANMAP-3.33";
        }

        return name;
    }

    /// <summary>
    /// Clamps to 1..255. Indices 1 to 7 map to named color constants; any other index is written as
    /// its number plus ".000", e.g. 20 becomes "20.000".
    /// </summary>
    private static string ToHexColor(short colorIndex)
    {
        colorIndex = (short)Math.Clamp((int)colorIndex, 1, 255);
        return colorIndex switch
        {
            1 => CadColorValues.HexRed,
            2 => CadColorValues.HexYellow,
            3 => CadColorValues.HexGreen,
            4 => CadColorValues.HexCyan,
            5 => CadColorValues.HexBlue,
            6 => CadColorValues.HexMagenta,
            7 => CadColorValues.Default,
            _ => colorIndex.ToString(CultureInfo.InvariantCulture) + ".000"
        };
    }
}
