/*
 * Places survey point markers in three modes: a fixed elevation at each pick, an elevation sampled
 * from a TIN surface at each pick, or one point per vertex of a picked polyline. Start reports the
 * mode and looks up the surface where one is needed. HandlePointInput sends each pick to the
 * matching path, and a blank text input ends the command with the running count. Every path builds
 * PointCreationData and passes it to CreatePointsInBatch. That method reuses the point block,
 * layer, symbol size and label height already in the drawing, then adds block references carrying
 * Point_Label XDATA, plus stacked text labels, in one engine call.
 */
using CadImport;
using Collections;
using Geometry;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Terrain;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using System.Globalization;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Creates topo points with embedded survey point-label XDATA.
/// </summary>
public sealed class CreatePointsCommand : TinCommandBase, IObjectPickCommand, IUsesPointInputSnapCommand
{
    private const string NodPointXDataAppName = "SELTANO";
    private const string NodPointBlockName = "3DPOINT";
    /// <summary>
    /// Passed as the XDATA description to the engine for single picks and for polyline runs that
    /// take their elevations from a TIN.
    /// </summary>
    private const string SpotHeightXDataDescription = "Topo Points - SpotHt";
    private const string TinLayerName = "Topo Points";
    /// <summary>
    /// Application name stamped on every XDATA record this command attaches to a point block
    /// reference.
    /// </summary>
    private const string PointLabelApplicationName = "Point_Label";

    private readonly CreatePointsOptions _options;
    private readonly CadNodSidecarData? _nodData;
    /// <summary>
    /// Running total across the whole command, reported when a blank input finishes it.
    /// </summary>
    private int _pointsCreated;
    /// <summary>
    /// Cached surface, filled by Start or lazily on first use; it stays null in fixed-elevation
    /// mode.
    /// </summary>
    private ScTinSurface? _surface;
    private readonly TinSurfaceService _surfaceService = new();
    private readonly ElevationTrackingService _elevationTrackingService = new();
    /// <summary>
    /// Advanced only when a point is actually queued, so picks outside the TIN and skipped vertices
    /// do not use up a number.
    /// </summary>
    private int _nextPointNumber = 1;

    /// <summary>
    /// Defaults to NodPoints mode, which Start and HandlePointInput handle in their default,
    /// fixed-elevation branch.
    /// </summary>
    public CreatePointsCommand(CadDrawing engine, CommandHistory commandLine)
        : this(engine, commandLine, new CreatePointsOptions(CreatePointsMode.NodPoints, 0d, null))
    {
    }

    public CreatePointsCommand(CadDrawing engine, CommandHistory commandLine, CreatePointsOptions options, CadNodSidecarData? nodData = null)
        : base(engine, commandLine, CadCommandKeywords.CreatePoints, CadToolKind.Pan)
    {
        _options = options;
        _nodData = nodData;
        // A start number of zero or below is clamped to 1.
        _nextPointNumber = Math.Max(options.StartPointNumber, 1);
    }

    /// <inheritdoc />
    public override CadToolMode InputMode => _options.Mode == CreatePointsMode.PolylineElevations
        ? CadToolMode.Select
        : CadToolMode.Draw;

    /// <inheritdoc />
    public bool IsPickingObject => _options.Mode == CreatePointsMode.PolylineElevations && !IsComplete;

    /// <inheritdoc />
    public bool UsesPointInputSnap => _options.Mode != CreatePointsMode.PolylineElevations;

    /// <inheritdoc />
    public bool AllowObjectSnap => true;

    /// <inheritdoc />
    public override void Start()
    {
        CommandLine.Record(CommandMessages.CreatePointsPrompt);

        switch (_options.Mode)
        {
            // Without a surface this mode cannot work, so the command completes at once, with a
            // different message for a blank TIN name than for a name that was not found.
            case CreatePointsMode.TinSurfaceElevations:
                _surface = _surfaceService.FindTinSurface(Engine, _options.TinName);
                if (_surface == null)
                {
                    CommandLine.Record(string.IsNullOrWhiteSpace(_options.TinName)
                        ? CommandMessages.CreatePointsNoTin
                        : CommandMessages.CreatePointsTinNotFound(_options.TinName));
                    IsComplete = true;
                    return;
                }

                CommandLine.Record(CommandMessages.CreatePointsTinSelected(_surface.Surface.Name));
                CommandLine.Record(CommandMessages.CreatePointsPickInstruction(_nextPointNumber));
                break;

            case CreatePointsMode.PolylineElevations:
                // A TIN is only required when vertex elevations come from it; otherwise the fixed
                // elevation is announced as the fallback for flat vertices.
                if (_options.UseTinElevationForPolyline)
                {
                    _surface = _surfaceService.FindTinSurface(Engine, _options.TinName);
                    if (_surface == null)
                    {
                        CommandLine.Record(string.IsNullOrWhiteSpace(_options.TinName)
                            ? CommandMessages.CreatePointsNoTin
                            : CommandMessages.CreatePointsTinNotFound(_options.TinName));
                        IsComplete = true;
                        return;
                    }

                    CommandLine.Record(CommandMessages.CreatePointsTinSelected(_surface.Surface.Name));
                }
                else
                {
                    CommandLine.Record(CommandMessages.CreatePointsTinElevation(_options.Elevation));
                }

                CommandLine.Record(CommandMessages.CreatePointsPolylinePrompt);
                break;

            default:
                // The default branch covers every other mode, including NodPoints, as picks at the
                // single option elevation.
                CommandLine.Record(CommandMessages.CreatePointsElevation(_options.Elevation));
                CommandLine.Record(CommandMessages.CreatePointsPickInstruction(_nextPointNumber, _options.Elevation));
                break;
        }
    }

    /// <inheritdoc />
    public override void HandlePointInput(ScPoint point)
    {
        switch (_options.Mode)
        {
            case CreatePointsMode.TinSurfaceElevations:
                CreatePointFromTin(point);
                break;

            case CreatePointsMode.PolylineElevations:
                CreatePointsFromPolyline(point);
                break;

            default:
                CreatePoint(point, _options.Elevation);
                // The prompt shows the number the next pick will receive, since CreatePoint has
                // already advanced the counter.
                CommandLine.Record(CommandMessages.CreatePointsPickInstruction(_nextPointNumber, _options.Elevation));
                break;
        }
    }

    /// <inheritdoc />
    public override bool HandleTextInput(string input)
    {
        // Non-blank text is declined and left to other handling; only an empty or whitespace entry
        // ends the command.
        if (!string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        CommandLine.Record(CommandMessages.CreatePointsDone(_pointsCreated));
        IsComplete = true;
        return true;
    }

    private void CreatePointFromTin(ScPoint point)
    {
        // Retries the lookup in case the surface was null earlier; if it is still missing, the
        // command ends.
        _surface ??= _surfaceService.FindTinSurface(Engine, _options.TinName);
        if (_surface == null)
        {
            CommandLine.Record(CommandMessages.CreatePointsTinMissing);
            IsComplete = true;
            return;
        }

        // A pick outside the triangulation creates nothing, leaves the number unchanged and keeps
        // the command running.
        if (!_elevationTrackingService.TryGetElevation(_surface, point, out var z))
        {
            CommandLine.Record(CommandMessages.CreatePointsOutsideTin);
            CommandLine.Record(CommandMessages.CreatePointsPickInstruction(_nextPointNumber));
            return;
        }

        CreatePoint(point, z);
        CommandLine.Record(CommandMessages.CreatePointsPickInstruction(_nextPointNumber));
    }

    private void CreatePointsFromPolyline(ScPoint point)
    {
        // A miss and a non-polyline hit get different messages; in both cases the command keeps
        // waiting for another pick.
        var entity = Engine.HitTestEntity(point);
        if (entity is not ScPolyline polyline)
        {
            CommandLine.Record(entity == null ? CommandMessages.CreatePointsPickPolyline : CommandMessages.CreatePointsNotPolyline);
            CommandLine.Record(CommandMessages.CreatePointsPolylinePrompt);
            return;
        }

        if (polyline.Vertices.Count == 0)
        {
            CommandLine.Record(CommandMessages.CreatePointsEmptyPolyline);
            CommandLine.Record(CommandMessages.CreatePointsPolylinePrompt);
            return;
        }

        var pointsToCreate = new List<PointCreationData>();
        var skipped = 0;
        // Vertices are processed in polyline order, so point numbers follow it.
        foreach (var vertex in polyline.Vertices)
        {
            double z;
            if (_options.UseTinElevationForPolyline)
            {
                // The surface is looked up lazily, in case the surface lookup in Start was
                // skipped. Each vertex is re-checked, so a missing surface skips every vertex
                // rather than aborting.
                _surface ??= _surfaceService.FindTinSurface(Engine, _options.TinName);
                if (_surface == null || !_elevationTrackingService.TryGetElevation(_surface, vertex, out z))
                {
                    skipped++;
                    CommandLine.Record(CommandMessages.CreatePointsVertexSkippedTin(vertex.PreciseX, vertex.PreciseY));
                    continue;
                }
            }
            else
            {
                // A vertex Z within 1e-6 of zero counts as missing and takes the option elevation;
                // for example Z = 0.0000005 becomes the option value, while Z = -2.5 is kept.
                z = Math.Abs(vertex.PreciseZ) > 1e-6 ? vertex.PreciseZ : _options.Elevation;
            }

            // Numbers are consecutive over created points only; starting at 10 with three vertices
            // and the middle one skipped gives 10 and 11.
            pointsToCreate.Add(new PointCreationData(
                Location: vertex,
                PointNumber: _nextPointNumber.ToString(CultureInfo.InvariantCulture),
                Elevation: z,
                Description: _options.Description.Trim()));
            _nextPointNumber++;
        }

        // TIN-derived polylines reuse the spot-height description, while fixed or vertex
        // elevations use the sidecar builder's point description.
        CreatePointsInBatch(pointsToCreate, _options.UseTinElevationForPolyline ? SpotHeightXDataDescription : CadNodSidecarBuilder.PointDescription);
        _pointsCreated += pointsToCreate.Count;
        CommandLine.Record(_options.UseTinElevationForPolyline
            ? CommandMessages.CreatePointsPolylineDoneTin(pointsToCreate.Count)
            : CommandMessages.CreatePointsPolylineDone(pointsToCreate.Count));

        if (skipped > 0)
        {
            CommandLine.Record(CommandMessages.CreatePointsSkipped(skipped));
        }

        // Polyline mode finishes after one polyline, even when every vertex was skipped and
        // nothing was added.
        IsComplete = true;
    }

    private void CreatePoint(ScPoint point, double elevation)
    {
        var pointNumber = _nextPointNumber.ToString(CultureInfo.InvariantCulture);
        // A single pick still goes through the batch path so it gets the same block, layers and
        // labels as polyline points.
        CreatePointsInBatch(new[] { new PointCreationData(point, pointNumber, elevation, _options.Description.Trim()) }, SpotHeightXDataDescription);

        _pointsCreated++;
        CommandLine.Record(CommandMessages.CreatePointsCreated(
            pointNumber,
            point.PreciseX.ToString("F3", CultureInfo.InvariantCulture),
            point.PreciseY.ToString("F3", CultureInfo.InvariantCulture),
            elevation.ToString("F3", CultureInfo.InvariantCulture)));
        // Incremented after the message so the report shows the number that was just used.
        _nextPointNumber++;
    }

    private void CreatePointsInBatch(IReadOnlyList<PointCreationData> points, string xDataDescription)
    {
        // An empty batch touches nothing: no layers, block definition or entities are created.
        if (points.Count == 0)
        {
            return;
        }

        // Both layers are upserted before any entity references them.
        var labelLayerName = ResolvePointLabelLayerName();
        EnsureTopoLayers(labelLayerName);

        var existingBlockDefinition = Engine.FindBlockDefinition(CadPointSymbolDefinition.Definition.Name);
        // A new definition is built only when the drawing lacks one, and it is registered in the
        // same engine call as the entities that use it.
        var blockDefinition = existingBlockDefinition ?? CreatePointBlockDefinition();
        // Size and label height are resolved once per batch, so all points in a call share them.
        var symbolSize = ResolveExistingPointSymbolSize();
        var labelHeight = ResolveLabelTextHeight(symbolSize);
        var entities = new List<ScEntity>();

        foreach (var pointData in points)
        {
            // The marker sits at the picked XY with the resolved elevation as Z, at a scale of at
            // least 0.001 and rotation 0.
            var blockReference = new ScBlockReference(
                blockDefinition,
                new ScPoint(pointData.Location.PreciseX, pointData.Location.PreciseY, pointData.Elevation),
                (float)Math.Max(symbolSize, 0.001),
                0f,
                labelLayerName,
                CadStyleDefaults.DefaultLineWeight,
                CadStyleDefaults.MidnightColorIndex);

            // Only the block reference carries the XDATA; the label texts have none.
            blockReference.SetXData(CreatePointLabelXData(
                pointData.PointNumber,
                pointData.Description,
                pointData.Elevation));

            entities.Add(blockReference);
            // Each marker's label texts follow it directly in the entity list.
            entities.AddRange(CreatePointLabelEntities(
                pointData.Location,
                pointData.PointNumber,
                pointData.Elevation,
                pointData.Description,
                symbolSize,
                labelHeight));
        }

        var blockDefinitionsToAdd = existingBlockDefinition == null
            ? new[] { blockDefinition }
            : Array.Empty<ScBlockDefinition>();
        Engine.AddBlockDefinitionsAndEntities(blockDefinitionsToAdd, entities, xDataDescription);
    }

    private string ResolvePointLabelLayerName()
    {
        // Matches the layer of the first existing point block that has a non-blank layer name, so
        // new points land beside older ones; otherwise the default topo points layer is used.
        return Engine.Entities
            .OfType<ScBlockReference>()
            .FirstOrDefault(blockReference => blockReference.BlockName.Equals(CadPointSymbolDefinition.Definition.Name, StringComparison.OrdinalIgnoreCase) &&
                                            !string.IsNullOrWhiteSpace(blockReference.LayerName))
            ?.LayerName
            ?? CadStyleDefaults.TopoPointsLayer;
    }

    private void EnsureTopoLayers(string labelLayerName)
    {
        // Both layers are upserted with ACI 7's colour name, whether they already exist or not.
        Engine.Layers.Upsert(new CadLayer(
            labelLayerName,
            LayerStandards.ColorAciToName(7),
            CadStyleDefaults.MidnightColorIndex));
        Engine.Layers.Upsert(new CadLayer(
            CadStyleDefaults.PointNumbersLayer,
            LayerStandards.ColorAciToName(7),
            CadStyleDefaults.MidnightColorIndex));
    }

    private double ResolveExistingPointSymbolSize()
    {
        // Size priority: the absolute X scale of an existing point block above 0.001, then a size
        // derived from the plot scale, then a positive finite configured BlockSize, and finally 5.
        var existingBlock = Engine.Entities
            .OfType<ScBlockReference>()
            .FirstOrDefault(blockReference => blockReference.BlockName.Equals(CadPointSymbolDefinition.Definition.Name, StringComparison.OrdinalIgnoreCase) &&
                                            Math.Abs(blockReference.ScaleX) > 0.001f);
        if (existingBlock != null)
        {
            return Math.Abs(existingBlock.ScaleX);
        }

        if (TryGetCurrentDrawingPointLabelSymbolSize(out var drawingScaledSize))
        {
            return drawingScaledSize;
        }

        var configuredSize = Engine.PointLabelSettings.BlockSize;
        return double.IsFinite(configuredSize) && configuredSize > 0
            ? configuredSize
            : 5d;
    }

    private bool TryGetCurrentDrawingPointLabelSymbolSize(out double size)
    {
        size = 0d;
        if (_nodData == null)
        {
            return false;
        }

        var settings = new PlotScaleCalculator().ReadPlottingSettings(_nodData);
        if (!double.IsFinite(settings.PlotScale) || settings.PlotScale <= 0d)
        {
            return false;
        }

        // The size scales linearly with the plot scale; for example, a plot scale of 500 gives 5 *
        // 500 / 1000 = 2.5, with a floor of 0.001.
        size = Math.Max(5d * settings.PlotScale / 1000d, 0.001);
        return true;
    }

    private double ResolveLabelTextHeight(double symbolSize)
    {
        // Reuses the height of the first positive-height text on the point numbers layer;
        // otherwise it is half the symbol size, so a 2.5 symbol gives 1.25.
        var existingLabel = Engine.Entities
            .OfType<ScText>()
            .FirstOrDefault(text => text.LayerName.Equals(CadStyleDefaults.PointNumbersLayer, StringComparison.OrdinalIgnoreCase) &&
                                   text.Height > 0);
        return existingLabel?.Height ?? Math.Max(symbolSize * 0.5, 0.001);
    }

    private static ScBlockDefinition CreatePointBlockDefinition()
    {
        // The definition's base point is the origin and it may be exploded.
        return new ScBlockDefinition(
            CadPointSymbolDefinition.Definition.Name,
            new ScPoint(0, 0, 0),
            CadPointSymbolDefinition.Definition.Entities,
            CadStyleDefaults.PointDefinitionDescription,
            allowExplode: true);
    }

    private static CadXData CreatePointLabelXData(string pointNumber, string? description, double elevation)
    {
        // Item order is fixed: command keyword, "2", "1", then Name, Elevation and Code pairs. The
        // elevation uses invariant default formatting rather than F3, and a null description
        // yields "Code=".
        return new CadXData
        {
            ApplicationName = PointLabelApplicationName,
            Items = new List<CadXDataItem>
            {
                CadXDataItem.FromString(CadCommandKeywords.CreatePoints),
                CadXDataItem.FromString("2"),
                CadXDataItem.FromString("1"),
                CadXDataItem.FromString("Name=" + pointNumber),
                CadXDataItem.FromString("Elevation=" + elevation.ToString(CultureInfo.InvariantCulture)),
                CadXDataItem.FromString("Code=" + description),
            }
        };
    }

    private static IEnumerable<ScEntity> CreatePointLabelEntities(
        ScPoint point,
        string pointNumber,
        double elevation,
        string? description,
        double symbolSize,
        double textHeight)
    {
        // The labels are the point number, the elevation in invariant format, and the description
        // only when it is non-empty.
        var visibleLines = new List<string> { pointNumber, elevation.ToString(CultureInfo.InvariantCulture) };
        if (!string.IsNullOrEmpty(description))
        {
            visibleLines.Add(description);
        }

        var xOffset = symbolSize * 2d;
        var lineSpacing = textHeight * 1.5d;
        // The stack is centred vertically on the point; with three lines and text height 1, the
        // spacing is 1.5 and the lines sit at Y+1.5, Y and Y-1.5.
        var currentY = point.PreciseY + ((visibleLines.Count - 1) * lineSpacing / 2d);
        foreach (var line in visibleLines)
        {
            // Labels sit twice the symbol size to the right of the point at Z 0, whatever the
            // point's elevation.
            var text = new ScDText(
                new ScPoint(point.PreciseX + xOffset, currentY, 0),
                line,
                (float)Math.Max(textHeight, 0.001),
                CadStyleDefaults.PointNumbersLayer,
                CadStyleDefaults.DefaultLineWeight,
                CadStyleDefaults.MidnightColorIndex);
            text.SetJustification(TextHorizontalJustification.Left, TextVerticalJustification.Middle);

            // Lazy iterator; the texts are created when AddRange in the batch enumerates them.
            yield return text;
            currentY -= lineSpacing;
        }
    }

    /// <summary>
    /// Per-point input to the batch step; the description is already trimmed by both callers.
    /// </summary>
    private sealed record PointCreationData(
        ScPoint Location,
        string PointNumber,
        double Elevation,
        string Description);
}
