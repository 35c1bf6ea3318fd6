/*
 * Rounds the vertex coordinates of boundary polylines to a typed number of decimal places. In
 * Single mode a pick selects one polyline. In Multiple mode a pick only names a layer, and every
 * polyline on that layer is selected. After the pick, a positive integer runs Complete. Complete
 * pushes one undo snapshot, rounds each vertex, places a circle marker on each vertex that moved
 * and resyncs lot info. In Multiple mode it then rebuilds the vertex-number labels on a layer
 * derived from the boundary layer, and finally logs the run into the sidecar. _stage decides
 * whether point or text input is acted on; blank text ends the command at any stage.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using SkiaSharp;
using Undo;

namespace GalriNor.App.CAD.Commands;

public sealed class ModifyBoundaryVertexCommand : ICadCommand, IObjectPickCommand
{
    private readonly CadDrawing _document;
    private readonly CommandHistory _commandHistory;
    private readonly CadNodSidecarData? _nodData;
    private readonly ModifyBoundaryVertexMode _mode;
    private readonly LabelFactory _labelService = new();
    /// <summary>
    /// Multiple mode starts at PickLayer and Single at Idle; a successful pick in either moves to
    /// EnterVertices.
    /// </summary>
    private Stage _stage;
    /// <summary>
    /// Holds one polyline in Single mode, or all polylines on the picked layer in Multiple mode.
    /// </summary>
    private List<ScPolyline> _selectedBoundaries = [];
    /// <summary>
    /// Layer of the last picked polyline. It feeds the Multiple-mode filter, the vertex-number
    /// layer name and the log entry.
    /// </summary>
    private string _boundaryLayerName = string.Empty;

    public ModifyBoundaryVertexCommand(
        CadDrawing document,
        CommandHistory workspace,
        CadNodSidecarData? nodData = null,
        ModifyBoundaryVertexMode mode = ModifyBoundaryVertexMode.Single)
    {
        _document = document;
        _commandHistory = workspace;
        _nodData = nodData;
        _mode = mode;
        _stage = mode == ModifyBoundaryVertexMode.Multiple
            ? Stage.PickLayer
            : Stage.Idle;
    }

    public string Name => StringTable.ModifyBoundaryVertexName();
    public CadToolKind Tool => CadToolKind.Text;
    public bool IsComplete { get; private set; }
    public bool IsPickingObject => _stage is Stage.Idle or Stage.PickLayer;
    public CadToolMode InputMode => _stage == Stage.EnterVertices ? CadToolMode.Trim : CadToolMode.Select;

    public void Start()
    {
        _commandHistory.Record(StringTable.ModifyBoundaryVertexSelect());
        _commandHistory.Record(StringTable.ModifyBoundaryVertexHint() +
            (_mode == ModifyBoundaryVertexMode.Multiple
                ? StringTable.ModifyBoundaryVertexContinuousHint()
                : StringTable.ModifyBoundaryVertexEndHint()));
        _commandHistory.Record(_mode == ModifyBoundaryVertexMode.Multiple
            ? StringTable.ModifyBoundaryVertexPickLotsPrompt()
            : StringTable.ModifyBoundaryVertexPickPrompt());
    }

    public bool HandleTextInput(string text)
    {
        // Checked before the stage, so blank text also ends the command while the user is still
        // picking.
        if (string.IsNullOrWhiteSpace(text))
        {
            _commandHistory.Record(StringTable.InputApexRequired());
            IsComplete = true;
            return true;
        }

        if (_stage != Stage.EnterVertices) return false;
        // Only whole positive numbers pass. "3" means 3 places, while "0", "-1" or "2.5"
        // re-prompts and keeps the stage.
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var decimalPlaces) ||
            decimalPlaces <= 0)
        {
            _commandHistory.Record(StringTable.InputApexPositiveInteger());
            _commandHistory.Record(StringTable.ModifyBoundaryVertexApexPrompt());
            return true;
        }

        Complete(decimalPlaces);
        return true;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        if (_stage == Stage.Idle)
            PickBoundary(worldPoint);
        else if (_stage == Stage.PickLayer)
            PickBoundaryToContinue(worldPoint);
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool isDarkTheme)
    {
    }

    public void Cancel() => IsComplete = true;

    private void PickBoundary(ScPoint worldPoint)
    {
        if (_document.HitTestEntityWithTolerance(worldPoint, _document.PickToleranceScreenPixels) is not ScPolyline boundary)
        {
            _commandHistory.Record(StringTable.NoBoundaryFound());
            _commandHistory.Record(StringTable.ModifyBoundaryVertexPickPrompt());
            return;
        }

        _selectedBoundaries = [boundary];
        _boundaryLayerName = boundary.LayerName;
        EnterApexInput();
    }

    private void PickBoundaryToContinue(ScPoint worldPoint)
    {
        if (_document.HitTestEntityWithTolerance(worldPoint, _document.PickToleranceScreenPixels) is not ScPolyline boundary)
        {
            _commandHistory.Record(StringTable.NoBoundaryFound());
            _commandHistory.Record(StringTable.ModifyBoundaryVertexPickLotsPrompt());
            return;
        }

        _boundaryLayerName = boundary.LayerName;
        // The filter is case-insensitive and includes the picked polyline's own layer peers across
        // the whole drawing, not just the one that was hit.
        _selectedBoundaries = _document.Entities
            .OfType<ScPolyline>()
            .Where(IsOnBoundaryLayer)
            .ToList();

        // With no polyline on that layer, the command reports the layer name and ends without
        // changing anything.
        if (_selectedBoundaries.Count == 0)
        {
            _commandHistory.Record(
                $"{StringTable.ModifyBoundaryVertexNoMoreLotsPrefix()}" +
                $"{_boundaryLayerName}" +
                $"{StringTable.ModifyBoundaryVertexNoMoreLotsSuffix()}");
            IsComplete = true;
            return;
        }

        EnterApexInput();
    }

    private void EnterApexInput()
    {
        _stage = Stage.EnterVertices;
        _commandHistory.Record(StringTable.ModifyBoundaryVertexApexPrompt());
    }

    private void Complete(int decimalPlaces)
    {
        if (_selectedBoundaries.Count == 0)
        {
            _commandHistory.Record(StringTable.ModifyBoundaryVertexNoVertices());
            IsComplete = true;
            return;
        }

        // A single snapshot is taken before any vertex, marker, label or log change. One undo
        // therefore reverts all of them, including the sidecar log written by LogAdjustment.
        _document.PushUndo(new EntitySnapshotAction(
            StringTable.ModifyBoundaryVertexUndoName(), _document, _nodData));
        // The marker layer must exist before circles are added to it in AdjustBoundaryVertices.
        LabelFactory.EnsureLayer(_document, StringTable.ModifyBoundaryVertexMarkerLayer(), StringTable.LayerColorA(), false);

        // Sums changed vertices over every selected boundary; the total goes only to the log.
        var modified = 0;
        foreach (var boundary in _selectedBoundaries)
        {
            modified += AdjustBoundaryVertices(boundary, decimalPlaces);
            LotInfoBuilder.SyncSidecarLotInfo(_nodData, boundary);
        }
        if (_mode == ModifyBoundaryVertexMode.Multiple)
            RenumberMarkersByLayer(_boundaryLayerName, _selectedBoundaries);
        LogAdjustment(decimalPlaces, modified);
        _document.MarkDirty();
        _commandHistory.Record(StringTable.ModifyBoundaryVertexComplete());
        IsComplete = true;
    }

    private int AdjustBoundaryVertices(ScPolyline boundary, int decimalPlaces)
    {
        var modified = 0;
        for (var index = 0; index < boundary.Vertices.Count; index++)
        {
            var point = boundary.Vertices[index];
            // Values are converted to decimal so rounding works on decimal digits. Math.Round on
            // decimal rounds midpoints to even: 12.3456 at 2 places gives 12.35, but 2.125 gives
            // 2.12.
            var original = ((decimal)point.PreciseX, (decimal)point.PreciseY);
            // Math.Round on decimal accepts at most 28 places, so a typed 40 is clamped rather
            // than throwing.
            var places = Math.Min(decimalPlaces, 28);
            var rounded = (Math.Round(original.Item1, places), Math.Round(original.Item2, places));
            // Vertices already at the requested precision are skipped; they get no marker and are
            // not counted.
            if (original == rounded)
                continue;

            // Only X and Y are rounded; Z is carried over unchanged.
            var adjusted = new ScPoint((double)rounded.Item1, (double)rounded.Item2, point.PreciseZ);
            boundary.SetVertex(index, adjusted);
            // A circle at the new position marks each vertex that actually moved.
            _document.AddEntityInternal(new ScCircle(
                adjusted,
                1.0f,
                StringTable.ModifyBoundaryVertexMarkerLayer(),
                StringTable.ModifyBoundaryVertexMarkerColor(),
                StringTable.ModifyBoundaryVertexMarkerLineType(),
                -1f));
            modified++;
        }

        return modified;
    }

    private void RenumberMarkersByLayer(
        string layerName,
        IReadOnlyCollection<ScPolyline> selectedBoundaries)
    {
        // Labels live on a layer named by a fixed prefix plus the boundary layer name.
        var textLayerName = StringTable.VertexNumberLayerPrefix() + layerName;
        // The list is copied before removal so the entity collection is not changed while
        // enumerated. Every entity on that layer is removed, whatever its type and whichever lot
        // it belongs to.
        foreach (var marker in _document.Entities
                     .Where(e => e.LayerName.Equals(textLayerName, StringComparison.OrdinalIgnoreCase))
                     .ToList())
            _document.RemoveEntity(marker);
        _commandHistory.Record(
            StringTable.ModifyMarkerDeletePreviousUndo() + textLayerName +
            StringTable.ModifyMarkerDeletePreviousLots());

        // Only closed polylines with at least three vertices are renumbered. Open ones on the
        // layer end up with no labels, since the removal above cleared them all.
        var boundaries = selectedBoundaries
            .Where(static b => b.IsClosed && b.Vertices.Count >= 3)
            .ToList();
        AddVertexNumbers(layerName, textLayerName, boundaries);

        _commandHistory.Record(
            StringTable.ModifyBoundaryVertexLabelPrefix() +
            $"{boundaries.Count}" +
            StringTable.ModifyBoundaryVertexLabelConnector() +
            $"{layerName}" +
            StringTable.ModifyBoundaryVertexLabelSuffix());
    }

    private int AddVertexNumbers(string boundaryLayer, string textLayer, IReadOnlyList<ScPolyline> boundaries)
    {
        if (boundaries.Count == 0)
            return 0;

        // The result is true only if the layer is listed with true. An unlisted layer makes
        // TryGetValue return false, which leaves configuredRule false, so the result is false. The
        // layer listed as BoundaryLayerNameB gives false as well.
        var ruleApplies = TryGetNumberingRule(boundaryLayer, out var configuredRule) & configuredRule;
        var annotationScale = ComputeAnnotationScale();
        LabelFactory.EnsureLayer(_document, textLayer, ResolveLayerColor(textLayer), false);
        // Shared across all boundaries, so each new label position is computed against labels
        // already placed for neighbouring lots as well.
        var placedPositions = new List<ScPoint>();
        var added = 0;
        foreach (var boundary in boundaries)
        {
            LotInfoBuilder.TryReadLotInfo(boundary, out var lotInfo);
            // Labels follow the counter-clockwise order from PolylineMath. Label "1" goes to
            // vertexOrder[0], which need not be vertex index 0.
            var vertexOrder = PolylineMath.CounterClockwiseIndices(boundary);
            var numberingRule = ruleApplies
                ? StringTable.VertexNumberRuleApplied()
                : StringTable.VertexNumberRuleDefault();
            // The handle is fetched once per boundary, before its labels are created, so every
            // label can reference it in its XData.
            var boundaryHandle = boundary.EnsureHandle();
            for (var order = 0; order < vertexOrder.Count; order++)
            {
                var position = PolylineMath.ComputeLabelPosition(
                    boundary, vertexOrder[order], annotationScale, placedPositions, !ruleApplies);
                placedPositions.Add(position);
                var label = _labelService.CreateText(
                    _document,
                    position,
                    (order + 1).ToString(CultureInfo.InvariantCulture),
                    new LabelCreationOptions(
                        textLayer,
                        annotationScale,
                        StringTable.ModifyBoundaryVertexMarkerColor(),
                        TextAttachmentPoint.MiddleCenter,
                        0.0f,
                        null));
                // XData ties each label back to its lot: lot number, boundary layer, 1-based label
                // number, boundary handle and the rule string chosen above.
                label.SetXData(new CadXData
                {
                    ApplicationName = StringTable.VertexNumberXDataApplication(),
                    Items =
                    [
                        CadXDataItem.FromString(lotInfo.LotNumber),
                        CadXDataItem.FromString(boundary.LayerName),
                        CadXDataItem.FromLongInteger(order + 1),
                        CadXDataItem.FromHandle(boundaryHandle),
                        CadXDataItem.FromString(numberingRule)
                    ]
                });
                _document.AddEntityInternal(label);
                added++;
            }
        }

        return added;
    }

    private float ComputeAnnotationScale()
    {
        // These defaults apply when there is no sidecar or when a key is missing or unparsable.
        var drawingScale = 1000.0;
        var viewScale = 2.0;
        if (_nodData != null)
        {
            var values = SidecarStore.CollectStringValues(_nodData, StringTable.NodKeyValuesSetup());
            if (values.TryGetValue(StringTable.SetupScale(), out var rawScale) &&
                double.TryParse(rawScale, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedScale))
                drawingScale = parsedScale;
            if (values.TryGetValue(StringTable.SetupViewScale(), out var rawViewScale) &&
                double.TryParse(rawViewScale, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedViewScale))
                viewScale = parsedViewScale;
        }

        // Worked values: the defaults give 1000 × 2 / 1000 = 2. A scale of 500 with a view scale
        // of 1 gives 0.5. A zero or negative product is clamped to 0.001.
        return (float)Math.Max(drawingScale * viewScale / 1000.0, 0.001);
    }

    /// <summary>
    /// The dictionary is rebuilt on each call and looked up case-insensitively; an unlisted layer
    /// returns false.
    /// </summary>
    private static bool TryGetNumberingRule(string boundaryLayer, out bool ruleApplies) =>
        new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.BoundaryLayerNameA()] = true,
            [StringTable.BoundaryLayerNameB()] = false,
            [StringTable.BoundaryLayerNameC()] = true,
            [StringTable.BoundaryLayerNameD()] = true,
            [StringTable.BoundaryLayerNameE()] = true,
            [StringTable.BoundaryLayerNameF()] = true
        }.TryGetValue(boundaryLayer, out ruleApplies);

    /// <summary>
    /// Unlike the layer matching elsewhere, these comparisons are exact and case-sensitive. A
    /// differently cased layer name falls through to the default colour.
    /// </summary>
    private static string ResolveLayerColor(string textLayer)
    {
        if (textLayer == StringTable.VertexNumberLayerA()) return StringTable.LayerColorA();
        if (textLayer == StringTable.VertexNumberLayerB()) return StringTable.LayerColorB();
        if (textLayer == StringTable.VertexNumberLayerC()) return StringTable.LayerColorA();
        if (textLayer == StringTable.VertexNumberLayerD()) return StringTable.LayerColorC();
        if (textLayer == StringTable.VertexNumberLayerE()) return StringTable.LayerColorC();
        if (textLayer == StringTable.VertexNumberLayerF()) return StringTable.LayerColorC();
        return StringTable.LayerColorDefault();
    }

    private void LogAdjustment(int decimalPlaces, int modifiedVertexCount)
    {
        // Without a sidecar, the run is not logged.
        if (_nodData == null) return;
        // Stores a key/value set under the project key: the command name, mode, layer, requested
        // places, lot count, changed-vertex count and a UTC timestamp formatted in the current
        // culture.
        SidecarStore.StoreValueSet(_nodData, StringTable.NodKeyValuesProject(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.NodKeyCommand()] = Name,
            [StringTable.NodKeyTool()] = StringTable.GetString16779(),
            [StringTable.NodKeyAction()] = StringTable.ModifyBoundaryVertexLogModify(),
            [StringTable.NodKeyWorkflowRule()] = StringTable.ModifyBoundaryVertexLogWorkflowRule(),
            [StringTable.NodKeyMode()] = _mode.ToString(),
            [StringTable.NodKeyLayer()] = _boundaryLayerName,
            [StringTable.NodKeyDecimalPlaces()] = decimalPlaces.ToString(CultureInfo.InvariantCulture),
            [StringTable.NodKeyLotCount()] = _selectedBoundaries.Count.ToString(CultureInfo.InvariantCulture),
            [StringTable.NodKeyModifiedVertices()] = modifiedVertexCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.NodKeyIntersectionToleranceMeters()] = StringTable.ModifyBoundaryVertexLogIntersectionTolerance(),
            [StringTable.NodKeyTimestamp()] = DateTimeOffset.UtcNow.ToString()
        }, true);
    }

    /// <summary>
    /// Case-insensitive, so "Lots" and "LOTS" count as the same layer.
    /// </summary>
    private bool IsOnBoundaryLayer(ScPolyline boundary) =>
        boundary.LayerName.Equals(_boundaryLayerName, StringComparison.OrdinalIgnoreCase);

    private enum Stage
    {
        Idle = 0,
        PickLayer = 1,
        EnterVertices = 2
    }
}
