/*
 * Drives interactive parcel partitioning on a CAD drawing as a state machine. The first click
 * traces a closed boundary around the clicked point with PartitionTracer. The options then send
 * the flow down one of three paths. The offset path picks adjacent boundary edges, then a side
 * point, then a distance or a strip area. The simple cut path picks an anchor and an end point,
 * then confirms a placement that splits the parcel by an area target. The complex path cuts a list
 * of portion areas one after another from the lot that is left, along a linear direction or a
 * picked polyline. Point clicks, text input, cursor moves and Draw all branch on _state and share
 * the stored points, and every message goes to CommandHistory. Results are added to the drawing as
 * one undoable step, and every path ends by setting IsComplete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using CadImport;
using Collections;
using Geometry;
using ParcelImport;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services.Parcel;
using T = global::Localization.StringTable;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Maquina de estados do fluxo padrao de parcelamento.
/// </summary>
public sealed class PartitionWorkflowCommand : ICadCommand, ISnapPointProvider, IUsesPointInputSnapCommand, IObjectSelectionCommand, IObjectPickCommand
{
    /// <summary>
    /// Steps of the workflow. HandlePointInput, HandleTextInput, Draw and the snap properties each
    /// branch on this value, so a new step has to be handled in all of them.
    /// </summary>
    private enum WorkflowState
    {
        AwaitingStartPoint,
        PickingVertices,
        AwaitingOffsetPoint,
        AwaitingOffsetDistance,
        AwaitingStripArea,
        AwaitingAnchorPoint,
        AwaitingCutEndPoint,
        AwaitingLineAnchor,
        AwaitingLineEndPoint,
        AwaitingCutPlacement,
        PickingPolyline,
        AwaitingPolylineConfirm
    }

    private readonly CadDrawing _drawing;
    private readonly CommandHistory _history;
    private readonly ParcelPartitionOptions _options;
    /// <summary>
    /// Does all of the geometry: tracing, edge chains, offsets, centroids and area-targeted splits.
    /// This command only orders the calls and reports their results.
    /// </summary>
    private readonly PartitionTracer _tracer = new();
    private readonly ParcelEntityConverter _converter = new();
    private readonly BearingMath _bearingMath = new();
    private WorkflowState _state = WorkflowState.AwaitingStartPoint;
    /// <summary>
    /// Null until the first click is traced. Each later step that needs it, or its SourcePolyline,
    /// ends the workflow when it is missing.
    /// </summary>
    private PartitionTraceResult? _boundary;
    /// <summary>
    /// First click inside the parcel. The simple cut solvers receive it as the selection point.
    /// </summary>
    private ScPoint _selectionPoint;
    /// <summary>
    /// Anchor of the reference line. It also serves as the snap reference and as the placement
    /// point when Enter is pressed before the cursor has moved.
    /// </summary>
    private ScPoint _firstLinePoint;
    /// <summary>
    /// Second point of the reference line. Together with _firstLinePoint it gives the direction for
    /// linear complex subdivision and for the simple cut solvers.
    /// </summary>
    private ScPoint _firstLineTarget;
    /// <summary>
    /// Click that chooses which lot keeps being cut. _hasSidePoint tells a real click apart from
    /// the default value.
    /// </summary>
    private ScPoint _sidePoint;
    private bool _hasSidePoint;
    /// <summary>
    /// Last cursor position. Draw does nothing while it is null, so stages that start a new kind of
    /// pick clear it to stop a stale preview from showing.
    /// </summary>
    private ScPoint? _previewPoint;
    /// <summary>
    /// Width measured when the offset side is clicked. It is the default for an empty distance
    /// entry and the starting width for the area-based offset solve.
    /// </summary>
    private double _cutWidth;
    private ScPoint _offsetPoint;
    /// <summary>
    /// Guide vertices clicked in polyline complex mode, in click order. The list is cleared when
    /// that stage starts.
    /// </summary>
    private readonly List<ScPoint> _polylinePoints = new();
    /// <summary>
    /// Indexes of the boundary edges chosen for the offset strip, in pick order. The tracer decides
    /// whether a new index may join the chain.
    /// </summary>
    private readonly List<int> _selectedCutPortions = new();

    public PartitionWorkflowCommand(
        CadDrawing drawing,
        CommandHistory history,
        ParcelPartitionOptions options)
    {
        _drawing = drawing;
        _history = history;
        _options = options;
    }

    /// <summary>
    /// Nome exibido no histórico.
    /// </summary>
    public string Name => T.dAW();

    public CadToolKind Tool => CadToolKind.Parcel2;

    /// <summary>
    /// Concluído.
    /// </summary>
    public bool IsComplete { get; private set; }

    /// <summary>
    /// States that wait for typed numbers use Move mode, and every other state uses Point2.
    /// </summary>
    public CadToolMode InputMode =>
        _state is WorkflowState.AwaitingOffsetDistance or WorkflowState.AwaitingStripArea
            ? CadToolMode.Move
            : CadToolMode.Point2;

    /// <summary>
    /// Referência de direção para azimute.
    /// </summary>
    public ScPoint? SnapReferencePoint =>
        _state is WorkflowState.AwaitingCutEndPoint or WorkflowState.AwaitingLineEndPoint
            ? _firstLinePoint
            : _state == WorkflowState.AwaitingCutPlacement && IsAngleSweep()
                ? _firstLinePoint
                : _state == WorkflowState.PickingPolyline && _polylinePoints.Count > 0
                    ? _polylinePoints[^1]
            : null;

    /// <summary>
    /// Apenas entradas geométricas aceitam snap.
    /// </summary>
    public bool UsesPointInputSnap =>
        _state is WorkflowState.PickingVertices
            or WorkflowState.AwaitingOffsetPoint
            or WorkflowState.AwaitingAnchorPoint
            or WorkflowState.AwaitingCutEndPoint
            or WorkflowState.AwaitingLineAnchor
            or WorkflowState.AwaitingLineEndPoint
            or WorkflowState.AwaitingCutPlacement
            or WorkflowState.PickingPolyline;

    /// <summary>
    /// While the offset side point is being picked, point-input snap stays on but object snap is
    /// turned off.
    /// </summary>
    public bool AllowObjectSnap =>
        UsesPointInputSnap && _state != WorkflowState.AwaitingOffsetPoint;

    /// <summary>
    /// Este fluxo nao usa o modal padrao de selecao.
    /// </summary>
    public bool IsSelectingObjects => false;

    /// <summary>
    /// A fase de picagem de aresta usa modal leve sobre o canvas.
    /// </summary>
    public bool IsPickingObject =>
        _state == WorkflowState.PickingVertices && !IsComplete;

    /// <summary>
    /// Inicia fluxo.
    /// </summary>
    public void Start()
    {
        // Writes the header lines first. ShowIntroduction then sets the state to
        // AwaitingStartPoint, so the first click always traces the boundary.
        _history.Record(T.eqz());
        _history.Record(T.erG() + PartitionCommandNames.GetPartitionCommand(_options));
        ShowIntroduction();
    }

    /// <summary>
    /// Entrada textual opcional.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        // While edges are being picked, empty input ends the selection and the undo keyword drops
        // the last edge. Any other text returns false, so the caller is told the text was not
        // used.
        if (_state == WorkflowState.PickingVertices)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                CompletePortionSelection();
                return true;
            }

            // The input is trimmed and compared without regard to case against two accepted undo
            // keywords.
            if (input.Trim().Equals(T.Ej(), StringComparison.OrdinalIgnoreCase) ||
                input.Trim().Equals(T.BBR(), StringComparison.OrdinalIgnoreCase))
            {
                if (_selectedCutPortions.Count > 0)
                {
                    // Only the most recently added edge is removed, which keeps the remaining
                    // selection a contiguous chain.
                    var last = _selectedCutPortions[^1];
                    _selectedCutPortions.RemoveAt(
                        _selectedCutPortions.Count - 1);
                    _history.Record(T.erg() + PortionLabel(last) + T.erH());
                }
                else
                {
                    _history.Record(T.erh());
                }

                // The prompt changes with whether any edges are still selected.
                _history.Record(_selectedCutPortions.Count == 0
                    ? T.eri()
                    : T.erI());
                return true;
            }

            return false;
        }

        if (_state == WorkflowState.AwaitingOffsetDistance)
        {
            // Enter with no text reuses the measured width, or 1 when none was measured; for
            // example, a measured width of 4.2 gives an offset of 4.2. Text is parsed with the
            // invariant culture, so "2.5" works in any locale. Zero, negative or unreadable values
            // keep the state so the user can try again.
            double distance;
            if (string.IsNullOrWhiteSpace(input))
            {
                distance = _cutWidth > 0 ? _cutWidth : 1;
            }
            else if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out distance) ||
                     distance <= 0)
            {
                _history.Record(T.erJ());
                return true;
            }

            ApplyOffset(distance);
            return true;
        }

        if (_state == WorkflowState.AwaitingStripArea)
        {
            // There is no default here. Blank text fails TryParse and the user is prompted again.
            if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var area) ||
                area <= 0)
            {
                _history.Record(T.erj());
                return true;
            }

            ApplyOffsetArea(area);
            return true;
        }

        if (_state == WorkflowState.AwaitingCutPlacement &&
            string.IsNullOrWhiteSpace(input))
        {
            // Enter confirms the placement at the last cursor position, or at the anchor if the
            // cursor never moved.
            FinishCut(_previewPoint ?? _firstLinePoint);
            return true;
        }

        if (_state == WorkflowState.PickingPolyline &&
            string.IsNullOrWhiteSpace(input))
        {
            // Enter ends polyline picking. ConfirmComplexStrips itself checks that at least two
            // vertices exist.
            ConfirmComplexStrips();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Trata o clique conforme a etapa atual.
    /// </summary>
    public void HandlePointInput(ScPoint point)
    {
        // Each click is read by the current step. States with no case here ignore the click.
        switch (_state)
        {
            case WorkflowState.AwaitingStartPoint:
                StartBoundarySelection(point);
                break;
            case WorkflowState.PickingVertices:
                PickCutPortionEdge(point);
                break;
            case WorkflowState.AwaitingOffsetPoint:
                PickOffsetPreview(point);
                break;
            case WorkflowState.AwaitingAnchorPoint:
                _firstLinePoint = point;
                // The preview is cleared so that Draw does not draw a line from the new anchor to
                // an old cursor position.
                _previewPoint = null;
                _state = WorkflowState.AwaitingCutEndPoint;
                _history.Record(T.erK());
                break;
            case WorkflowState.AwaitingCutEndPoint:
                // An end point within 0.001 of the anchor would leave no direction. The click is
                // rejected and the same prompt is repeated.
                if (ScPoint.PreciseDistance(_firstLinePoint, point) <= 0.001)
                {
                    _history.Record(T.cna());
                    _history.Record(T.erK());
                    break;
                }

                _firstLineTarget = point;
                // In complex mode the two points only give the linear direction, so subdivision
                // starts at once and there is no placement step.
                if (_options.Mode == PartitionMode.Complex)
                {
                    ContinueComplexSubdivision();
                    break;
                }

                StartCutPlacement(point);
                break;
            case WorkflowState.AwaitingLineAnchor:
                _firstLinePoint = point;
                _previewPoint = null;
                _state = WorkflowState.AwaitingLineEndPoint;
                _history.Record(T.erk());
                break;
            case WorkflowState.AwaitingLineEndPoint:
                if (ScPoint.PreciseDistance(_firstLinePoint, point) <= 0.001)
                {
                    _history.Record(T.cnL());
                    _history.Record(T.erk());
                    break;
                }

                _firstLineTarget = point;
                StartCutPlacement(point);
                break;
            case WorkflowState.AwaitingCutPlacement:
                FinishCut(point);
                break;
            case WorkflowState.PickingPolyline:
                // Each click adds a guide vertex. The second message asks for vertex number
                // count+1.
                _polylinePoints.Add(point);
                _previewPoint = null;
                _history.Record($"{T.erL()}{_polylinePoints.Count}{T.erl()}{point.X.ToString()}{T.iR()}{point.Y.ToString()}{T.Bbb()}");
                _history.Record($"{T.erM()}{_polylinePoints.Count + 1}{T.erm()}");
                break;
            case WorkflowState.AwaitingPolylineConfirm:
                // The side click fixes which lot continues, and the subdivision is solved right
                // away.
                _sidePoint = point;
                _hasSidePoint = true;
                _history.Record($"{T.erN()}{point.X.ToString()}{T.iR()}{point.Y.ToString()}{T.Bbb()}");
                SolveSubdivision();
                break;
        }
    }

    /// <summary>
    /// Empty handlers. This workflow takes input only through the point, move and text handlers.
    /// </summary>
    public void SelectAt(ScPoint point)
    {
    }

    public void SelectWindow(ScPoint firstCorner, ScPoint secondCorner, bool crossing)
    {
    }

    public void OnSelectionResult(
        IReadOnlyList<ScEntity> entities,
        CadSelectionResultKind selectionKind,
        bool usedSnap)
    {
    }

    public void HandlePointMove(ScPoint point)
    {
        // Stored for Draw. In the placement step it is also the point used when Enter is pressed.
        _previewPoint = point;
    }

    /// <summary>
    /// Desenha o preview da etapa atual.
    /// </summary>
    public void Draw(SKCanvas canvas, ViewTransform transform, bool isDark)
    {
        // Every preview depends on the cursor, so nothing is drawn until the mouse has moved.
        if (!_previewPoint.HasValue)
        {
            return;
        }

        var preview = _previewPoint.Value;

        // Dashed paint for reference geometry. Result lines use the solid paint that is created
        // further down.
        using var refPaint = new SKPaint
        {
            Color = isDark ? SKColors.LightSkyBlue : SKColors.RoyalBlue,
            StrokeWidth = 1.25f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash(new[] { 8f, 5f }, 0)
        };

        // Rubber-band line from the anchor to the cursor while the direction is being chosen.
        if (_state is WorkflowState.AwaitingCutEndPoint or WorkflowState.AwaitingLineEndPoint)
        {
            DrawSegment(
                canvas,
                transform,
                refPaint,
                _firstLinePoint,
                preview);
            return;
        }

        // Rubber-band line from the last guide vertex to the cursor.
        if (_state == WorkflowState.PickingPolyline &&
            _polylinePoints.Count > 0)
        {
            DrawSegment(
                canvas,
                transform,
                refPaint,
                _polylinePoints[^1],
                preview);
            return;
        }

        // Shows the selected edges as one open chain, in the order the tracer returns.
        if (_state == WorkflowState.PickingVertices &&
            _boundary != null &&
            _selectedCutPortions.Count > 0)
        {
            var chain = _tracer.GetEdgeChain(
                _boundary.Boundary,
                _selectedCutPortions);
            DrawPointPolyline(
                canvas,
                transform,
                refPaint,
                chain);
            return;
        }

        if (_state == WorkflowState.AwaitingOffsetPoint && _boundary != null)
        {
            // The offset is recomputed on every draw with the cursor as the side point. The source
            // chain is dashed, the offset line is solid, and a callout shows the distance and the
            // strip area.
            if (_tracer.TryComputeOffset(
                    _boundary.Boundary,
                    _selectedCutPortions,
                    preview,
                    out var offset))
            {
                DrawPointPolyline(
                    canvas,
                    transform,
                    refPaint,
                    offset.SourceChain);

                using var offsetPaint = new SKPaint
                {
                    Color = isDark ? SKColors.Yellow : SKColors.DarkGoldenrod,
                    StrokeWidth = 1.5f,
                    Style = SKPaintStyle.Stroke,
                    IsAntialias = true
                };

                DrawPointPolyline(
                    canvas,
                    transform,
                    offsetPaint,
                    offset.OffsetLine);
                DrawAreaCallout(
                    canvas,
                    transform,
                    isDark,
                    preview,
                    offset);
            }

            return;
        }

        // Only the placement step is left to draw, and it needs a traced boundary.
        if (_state != WorkflowState.AwaitingCutPlacement || _boundary == null)
        {
            return;
        }

        LineSplit split;
        // Angle sweep extends the line from the anchor through the cursor to the boundary. The
        // other cut methods ask for a perpendicular split at the cursor that meets the area
        // target.
        var found = IsAngleSweep()
            ? _tracer.TryExtendToBoundary(
                _boundary.Boundary,
                _firstLinePoint,
                preview,
                out split)
            : _tracer.TrySplitPerpendicularAt(
                _boundary.Boundary,
                _selectionPoint,
                _firstLinePoint,
                _firstLineTarget,
                preview,
                ResolveCurrentAreaTarget(),
                out split);
        if (!found)
        {
            return;
        }

        using var previewPaint = new SKPaint
        {
            Color = isDark ? SKColors.Yellow : SKColors.DarkGoldenrod,
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        canvas.DrawLine(
            transform.WorldToScreen(split.LineStart),
            transform.WorldToScreen(split.LineEnd),
            previewPaint);

        // The area callout appears only for area-targeted splits that cut off a positive area.
        if (!IsAngleSweep() && split.CutArea > 0)
        {
            DrawAreaCallout(
                canvas,
                transform,
                isDark,
                preview,
                split);
        }
    }

    public void Cancel()
    {
        // Marks the workflow as finished without adding anything to the drawing.
        _history.Record(T.ern());
        IsComplete = true;
    }

    private void ShowIntroduction()
    {
        // The vertex-cut introduction includes the area target. Angle sweep matches none of these
        // branches, so it only gets the final prompt.
        if (UsesVertexCut())
        {
            _history.Record(T.erO());
            _history.Record($"{T.ero()}{ResolveCurrentAreaTarget().ToString()}{T.cnI()}");
            _history.Record(T.erP());
        }
        else if (_options.Mode == PartitionMode.Simple &&
                 _options.SimpleOperation == PartitionSimpleOperation.Offset)
        {
            _history.Record(T.erp());
            _history.Record(T.cOC());
            _history.Record($"{T.erQ()}{_options.OffsetMode}");
        }
        else if (_options.Mode == PartitionMode.Complex)
        {
            _history.Record(T.erq());
            _history.Record($"{T.erR()}{_options.ComplexDirection}{T.iR()}{_options.ComplexMethod}");
        }

        _state = WorkflowState.AwaitingStartPoint;
        _history.Record(T.err());
    }

    private void StartBoundarySelection(ScPoint point)
    {
        _selectionPoint = point;
        _history.Record($"{T.erS()}{point.X.ToString()}{T.iR()}{point.Y.ToString()}{T.Bbb()}");
        _history.Record($"{T.ers()}{point.X.ToString()}{T.iR()}{point.Y.ToString()}{T.bKp()}");
        // Every later step cuts from this traced result. ReportBoundary decides whether the
        // workflow can go on.
        _boundary = _tracer.TracePartitionAt(_drawing, point, false);
        ReportBoundary();
    }

    private void ReportBoundary()
    {
        // A failed trace ends the workflow. It records the tracer's message, or a default message
        // when no result exists.
        if (_boundary == null || !_boundary.Success || _boundary.SourcePolyline == null)
        {
            _history.Record(T.erT());
            _history.Record(_boundary?.Message ?? T.cNz());
            IsComplete = true;
            return;
        }

        _history.Record(T.ert());
        _history.Record(T.erU());
        _history.Record($"{T.eru()}{_boundary.Boundary.Count}");
        _history.Record($"{T.Cwr()}{_boundary.Area.ToString()}{T.cnI()}");
        _history.Record($"{T.erV()}{_boundary.Perimeter.ToString()}{T.ErA()}");
        _history.Record(T.erv());
        _history.Record($"{T.erW()}{_boundary.ClosestVertexIndex}{T.aRH()}");
        _history.Record($"{T.erw()}{_boundary.Boundary[0].X.ToString()}{T.iR()}{_boundary.Boundary[0].Y.ToString()}{T.Bbb()}");

        var target = ResolveCurrentAreaTarget();
        // Simple area modes need 0 < target < boundary area. For example, a target of 500 on a 400
        // boundary ends the workflow.
        if (IsAreaTargetMode() && target <= 0)
        {
            _history.Record(T.cLT());
            IsComplete = true;
            return;
        }

        if (IsAreaTargetMode() && target >= _boundary.Area)
        {
            _history.Record($"{T.coA()}{target.ToString()}{T.coa()}{_boundary.Area.ToString()}{T.bKp()}");
            IsComplete = true;
            return;
        }

        // Routing order: complex first, then offset, then angle sweep, and otherwise the vertex
        // cut.
        if (_options.Mode == PartitionMode.Complex)
        {
            StartComplexSubdivision();
            return;
        }

        if (_options.SimpleOperation == PartitionSimpleOperation.Offset)
        {
            StartPortionSelection();
            return;
        }

        if (IsAngleSweep())
        {
            _state = WorkflowState.AwaitingLineAnchor;
            _history.Record(T.erX());
            return;
        }

        _state = WorkflowState.AwaitingAnchorPoint;
        _history.Record(T.erx());
    }

    private void StartCutPlacement(ScPoint point)
    {
        // The end point becomes the preview so that a split is drawn before the cursor moves.
        _previewPoint = point;
        _state = WorkflowState.AwaitingCutPlacement;
        // Non-sweep cuts record the direction vector (dx, dy) and then the target. Angle sweep
        // records only the target.
        _history.Record(!IsAngleSweep()
            ? $"{T.erY()}{(point.X - _firstLinePoint.X).ToString()}{T.iR()}{(point.Y - _firstLinePoint.Y).ToString()}{T.Bbb()}"
            : $"{T.ery()}{ResolveCurrentAreaTarget().ToString()}{T.ens()}");

        if (!IsAngleSweep())
        {
            _history.Record($"{T.ery()}{ResolveCurrentAreaTarget().ToString()}{T.ens()}");
        }
    }

    private void StartComplexSubdivision()
    {
        if (_boundary == null)
        {
            _history.Record(T.erZ());
            IsComplete = true;
            return;
        }

        // The portion areas are built here only to check and report them. SolveSubdivision
        // rebuilds them from the same area and options, so both lists match.
        var areas = BuildPortionAreas(_boundary.Area, out var error);
        if (areas.Count == 0)
        {
            _history.Record(error);
            IsComplete = true;
            return;
        }

        _history.Record($"{T.erz()}{_boundary.Area.ToString()}{T.bQk()}");
        _history.Record(T.czm() + (_options.ComplexDirection == PartitionComplexDirection.Linear ? T.eSa() : T.eSA()));
        _history.Record(T.ckt() + (_options.ComplexMethod == PartitionComplexMethod.AreaPerPortion ? T.BgD() : T.BgE()));
        _history.Record(T.eSB() + string.Join(T.iR(), areas
            .Select(area => area.ToString(CultureInfo.InvariantCulture))));

        // Linear mode reuses the anchor and end point steps. The complex branch in
        // AwaitingCutEndPoint then continues the subdivision.
        if (_options.ComplexDirection == PartitionComplexDirection.Linear)
        {
            _state = WorkflowState.AwaitingAnchorPoint;
            _history.Record(T.erx());
            return;
        }

        // Guide points from any earlier run are dropped before picking starts.
        _polylinePoints.Clear();
        _state = WorkflowState.PickingPolyline;
        _history.Record(T.eSb());
        _history.Record(T.eSC());
        _history.Record(T.eSc());
    }

    private void ConfirmComplexStrips()
    {
        // At least two vertices are needed to form one guide segment. With fewer, the next vertex
        // number is asked for again.
        if (_polylinePoints.Count < 2)
        {
            _history.Record(T.eSD());
            _history.Record($"{T.erM()}{_polylinePoints.Count + 1}{T.erm()}");
            return;
        }

        // Total guide length is the sum of the segment lengths. For example, (0,0), (3,4), (3,10)
        // gives 5 + 6 = 11.
        var totalWidth = 0d;
        for (var index = 1; index < _polylinePoints.Count; index++)
        {
            totalWidth += ScPoint.PreciseDistance(_polylinePoints[index - 1], _polylinePoints[index]);
        }

        _history.Record($"{T.eSd()}{_polylinePoints.Count}{T.eSE()}{totalWidth.ToString()}");
        ContinueComplexSubdivision();
    }

    private void ContinueComplexSubdivision()
    {
        // Fixed area per portion without distributing the remainder asks for a side point first,
        // because each cut must know which lot to keep cutting.
        if (_options.Mode == PartitionMode.Complex &&
            _options.ComplexMethod == PartitionComplexMethod.AreaPerPortion &&
            !_options.DistributeRemainder)
        {
            _state = WorkflowState.AwaitingPolylineConfirm;
            _history.Record(T.eSe());
            return;
        }

        SolveSubdivision();
    }

    private void SolveSubdivision()
    {
        if (_boundary == null || _boundary.SourcePolyline == null)
        {
            _history.Record(T.erZ());
            IsComplete = true;
            return;
        }

        var areas = BuildPortionAreas(_boundary.Area, out var error);
        if (areas.Count == 0)
        {
            _history.Record(error);
            IsComplete = true;
            return;
        }

        // Stays the zero vector in polyline mode, where direction comes from the guide points.
        var direction = default(ScPoint);
        if (_options.ComplexDirection == PartitionComplexDirection.Linear)
        {
            // Unit vector from the anchor to the end point.
            direction = Normalize(new ScPoint(
                _firstLineTarget.PreciseX - _firstLinePoint.PreciseX,
                _firstLineTarget.PreciseY - _firstLinePoint.PreciseY,
                0d));
            _history.Record($"{T.eSF()}{direction.X.ToString()}{T.iR()}{direction.Y.ToString()}{T.Bbb()}");
        }
        else
        {
            _history.Record(T.eSf());
            _history.Record(T.eSG());
        }

        var results = new List<PartitionSubdivisionSolveResult>();
        // Cutting starts on the whole boundary from its first vertex. Each pass replaces both with
        // the chosen lot.
        IReadOnlyList<ScPoint> remaining = _boundary.Boundary;
        var start = remaining[0];
        // With a fixed area and no distribution, every listed area gets its own cut, for example
        // 350 / 100 gives [100, 100, 100], three cuts, and a last lot of 50. Otherwise the last
        // portion is whatever is left, so there is one cut fewer, for example four equal portions
        // give three cuts.
        var cutCount = _options.ComplexMethod == PartitionComplexMethod.AreaPerPortion && !_options.DistributeRemainder
            ? areas.Count
            : areas.Count - 1;
        _history.Record($"{T.eNx()}{cutCount}{T.eSg()}");

        for (var index = 0; index < cutCount; index++)
        {
            var area = areas[index];
            _history.Record($"{T.eSH()}{index + 1}{T.BBL()}{cutCount}{T.eSh()}{area.ToString()}{T.eSI()}");

            var split = _options.ComplexDirection == PartitionComplexDirection.Polyline
                ? _tracer.SolveSplitAlongPolyline(remaining, start, _polylinePoints, area)
                : _tracer.SolveSplitThroughVertex(remaining, start, new ScPoint(0f, 0f, 0f), direction, area);

            foreach (var logLine in split.Log)
            {
                _history.Record(logLine);
            }

            // One failed cut stops the whole subdivision. Nothing is committed, and earlier
            // successful cuts are discarded.
            if (!split.Success || split.CutLot == null || split.RemainderLot == null)
            {
                _history.Record(split.Message);
                _history.Record(T.eSi());
                IsComplete = true;
                return;
            }

            _history.Record($"{T.eSJ()}{index + 1}{T.eSj()}{split.LineStart.X.ToString()}{T.iR()}{split.LineStart.Y.ToString()}{T.cnH()}{split.LineEnd.X.ToString()}{T.iR()}{split.LineEnd.Y.ToString()}{T.Bbb()}");
            _history.Record($"{T.eSK()}{index + 1}{T.bIz()}{split.CutArea.ToString()}{T.eSk()}{split.Difference.ToString()}");
            results.Add(split);
            // The next pass cuts from the chosen lot and starts at that lot's first vertex.
            remaining = SelectContinuingLot(split);
            start = remaining[0];
        }

        // The final remaining lot is passed in only so its area can be reported.
        CommitSubdivision(_boundary.SourcePolyline, results, remaining);
        _history.Record(T.eSL());
        IsComplete = true;
    }

    private IReadOnlyList<ScPoint> SelectContinuingLot(PartitionSubdivisionSolveResult split)
    {
        // The side point is used only in fixed-area, no-distribution mode. A lot continues when it
        // alone contains the point.
        if (_options.ComplexMethod == PartitionComplexMethod.AreaPerPortion &&
            !_options.DistributeRemainder &&
            _hasSidePoint)
        {
            var inCut = split.CutLot != null && ContainsPoint(split.CutLot.Vertices, _sidePoint);
            var inRemainder = split.RemainderLot != null && ContainsPoint(split.RemainderLot.Vertices, _sidePoint);
            if (inCut && !inRemainder)
            {
                _history.Record(T.eSl());
                return split.CutLot!.Vertices;
            }

            if (inRemainder && !inCut)
            {
                _history.Record(T.eSM());
                return split.RemainderLot!.Vertices;
            }
        }

        // This is the fallback when the side point lies in both lots or in neither, for example on
        // the cut line, since ContainsPoint counts points within 0.001 of an edge. The remainder
        // lot continues.
        _history.Record(T.eSm());
        return split.RemainderLot!.Vertices;
    }

    private void FinishCut(ScPoint point)
    {
        // The click only updates the preview. The solvers use the stored selection, anchor and end
        // points and the area target.
        _previewPoint = point;
        if (_boundary == null || _boundary.SourcePolyline == null)
        {
            _history.Record(T.erZ());
            IsComplete = true;
            return;
        }

        var target = ResolveCurrentAreaTarget();
        var split = IsAngleSweep()
            ? _tracer.SolveSplitByAngleSweep(_boundary.Boundary, _selectionPoint, _firstLinePoint, _firstLineTarget, target)
            : _tracer.SolveSplitThroughVertex(_boundary.Boundary, _selectionPoint, _firstLinePoint, _firstLineTarget, target);

        foreach (var logLine in split.Log)
        {
            _history.Record(logLine);
        }

        // A failed solve ends the workflow without adding any entities.
        if (!split.Success || split.CutLot == null || split.RemainderLot == null)
        {
            _history.Record(split.Message);
            IsComplete = true;
            return;
        }

        CommitSplit(_boundary.SourcePolyline, split);
        _history.Record($"{(IsAngleSweep() ? T.eSn() : T.eSN())}{T.eSO()}{split.CutArea.ToString()}{T.bQk()}");
        IsComplete = true;
    }

    private void StartPortionSelection()
    {
        // Clears any earlier edge picks so that selection starts empty.
        _selectedCutPortions.Clear();
        _previewPoint = null;
        _state = WorkflowState.PickingVertices;
        _history.Record(T.eSo());
        _history.Record(T.eri());
    }

    private void PickCutPortionEdge(ScPoint point)
    {
        if (_boundary == null)
        {
            _history.Record(T.erZ());
            IsComplete = true;
            return;
        }

        // A negative index means no edge was close enough to the click.
        var portionIndex = _tracer.FindNearestEdgeIndex(
            _boundary.Boundary,
            point);
        if (portionIndex < 0)
        {
            _history.Record(T.eSP());
            _history.Record(_selectedCutPortions.Count == 0
                ? T.eri()
                : T.erI());
            return;
        }

        // A repeated edge is refused and the chain is left as it was.
        if (_selectedCutPortions.Contains(portionIndex))
        {
            _history.Record(T.eSp() + PortionLabel(portionIndex) + T.eSQ());
            _history.Record(T.erI());
            return;
        }

        // The tracer adds the index only if it keeps the selection a contiguous chain of the
        // boundary's edges.
        if (!_tracer.TryAppendAdjacentEdge(
                _selectedCutPortions,
                portionIndex,
                _boundary.Boundary.Count))
        {
            _history.Record(T.eSq());
            _history.Record(T.erI());
            return;
        }

        _history.Record(T.eSR() + PortionLabel(portionIndex) + T.aRH());
        _history.Record(T.erI());
    }

    private void CompletePortionSelection()
    {
        if (_boundary == null)
        {
            _history.Record(T.erZ());
            IsComplete = true;
            return;
        }

        // Empty selection keeps the picking step open. A chain shorter than two points ends the
        // workflow.
        if (_selectedCutPortions.Count == 0)
        {
            _history.Record(T.cOK());
            _history.Record(T.eri());
            return;
        }

        if (_tracer.GetEdgeChain(_boundary.Boundary, _selectedCutPortions).Count < 2)
        {
            _history.Record(T.cOk());
            IsComplete = true;
            return;
        }

        _history.Record($"{T.eSr()}{_selectedCutPortions.Count}{T.DzT()}");
        _state = WorkflowState.AwaitingOffsetPoint;
        _history.Record(T.eSS());
    }

    private void PickOffsetPreview(ScPoint point)
    {
        if (_boundary == null)
        {
            _history.Record(T.erZ());
            IsComplete = true;
            return;
        }

        // The side point is kept for the final solve. The preview is updated so Draw shows the
        // offset at this point.
        _offsetPoint = point;
        _previewPoint = point;

        if (!_tracer.TryComputeOffset(_boundary.Boundary, _selectedCutPortions, point, out var offset))
        {
            _history.Record(T.eSs());
            _history.Record(T.eSS());
            return;
        }

        // A measured distance of zero or less becomes 1. That keeps the default used by the empty
        // distance entry positive.
        _cutWidth = offset.PreviewDistance > 0
            ? offset.PreviewDistance
            : 1;
        _history.Record($"{T.eST()}{_cutWidth.ToString()}");
        _history.Record($"{T.eSt()}{offset.StripArea.ToString()}{T.bQk()}");

        // Area mode asks for a target strip area. Otherwise the user enters or confirms a
        // distance.
        if (_options.OffsetMode == PartitionOffsetMode.Area)
        {
            _state = WorkflowState.AwaitingStripArea;
            _history.Record(T.eSU());
            return;
        }

        _state = WorkflowState.AwaitingOffsetDistance;
        _history.Record($"{T.eSu()}{_cutWidth.ToString()}{T.edo()}");
    }

    private void ApplyOffset(double distance)
    {
        if (_boundary == null || _boundary.SourcePolyline == null)
        {
            _history.Record(T.erZ());
            IsComplete = true;
            return;
        }

        // Solves for a fixed offset distance on the side given by the stored offset point.
        var solve = _tracer.SolveOffsetArea(
            _boundary.Boundary,
            _selectedCutPortions,
            _offsetPoint,
            distance);
        ApplyOffsetSolve(solve);
    }

    private void ApplyOffsetArea(double area)
    {
        if (_boundary == null || _boundary.SourcePolyline == null)
        {
            _history.Record(T.erZ());
            IsComplete = true;
            return;
        }

        // Solves for the typed strip area, starting from the measured width.
        var solve = _tracer.SolveOffsetWithTolerance(
            _boundary.Boundary,
            _selectedCutPortions,
            _offsetPoint,
            _cutWidth,
            area);
        ApplyOffsetSolve(solve);
    }

    private void ApplyOffsetSolve(PartitionOffsetSolveResult solve)
    {
        // The solver's log is recorded before the result is checked, so failed attempts are still
        // reported.
        foreach (var line in solve.Log)
        {
            _history.Record(line);
        }

        if (!solve.Success || solve.OffsetLine == null)
        {
            _history.Record(solve.Message);
            IsComplete = true;
            return;
        }

        // Layers are created before the record that is attached to the offset line, and the JSON
        // metadata stores the command, mode, distances and areas.
        _converter.CreateLayers(_drawing);
        _converter.CreateRecord(
            solve.OffsetLine,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            new JsonObject
            {
                [T.blK()] = T.cNF(),
                [T.eSV()] = PartitionCommandNames.GetPartitionCommand(_options),
                [T.eSv()] = _options.OffsetMode.ToString(),
                [T.eSW()] = solve.OffsetDistance,
                [T.eSw()] = solve.SignedOffsetDistance,
                [T.eSX()] = solve.StripArea,
                [T.eSx()] = solve.RemainderArea
            });
        // Adds the offset line as one undoable step and then resets the selection.
        _drawing.AddEntitiesWithUndo(new SingleItemList<ScEntity>(solve.OffsetLine), T.eSY());
        _drawing.Selection.ResetSelection(_drawing.Entities);
        _history.Record(T.eSy());
        _history.Record(solve.Message);
        IsComplete = true;
    }

    private void CommitSplit(ScPolyline source, PartitionSubdivisionSolveResult split)
    {
        _converter.CreateLayers(_drawing);
        var entities = new List<ScEntity>();

        // The divider line is kept unless the options ask for it to be erased. Area labels are
        // also optional.
        if (!_options.EraseTemporaryLine)
        {
            entities.Add(new ScLine(
                split.LineStart,
                split.LineEnd,
                T.cNn(),
                T.bHx(),
                T.bHv(),
                -1f));
            _history.Record(T.esA());
        }
        else
        {
            _history.Record(T.esa());
        }

        if (_options.AddAreaLabels)
        {
            entities.AddRange(BuildAreaLabels(split));
            _history.Record(T.esB());
        }
        else
        {
            _history.Record(T.esb());
        }

        // Whatever was built goes in as a single undo step.
        _drawing.AddEntitiesWithUndo(entities, T.cNe());
        _drawing.Selection.ResetSelection(_drawing.Entities);
    }

    private void CommitSubdivision(
        ScPolyline source,
        IReadOnlyList<PartitionSubdivisionSolveResult> splits,
        IReadOnlyList<ScPoint> remainder)
    {
        _converter.CreateLayers(_drawing);
        var entities = new List<ScEntity>();

        // One divider line is added for each successful cut. This path does not check
        // EraseTemporaryLine.
        foreach (var split in splits)
        {
            entities.Add(new ScLine(
                split.LineStart,
                split.LineEnd,
                T.cNn(),
                T.bHx(),
                T.bHv(),
                -1f));
        }

        _history.Record($"{T.esC()}{splits.Count}{T.esc()}");
        _history.Record(T.esD());
        for (var index = 0; index < splits.Count; index++)
        {
            _history.Record($"{T.bSQ()}{index + 1}{T.esd()}{splits[index].CutArea.ToString()}{T.bQk()}");
        }

        // The absolute value is taken because the signed area's sign depends on vertex
        // orientation.
        var remainderArea = Math.Abs(_bearingMath.ComputeSignedArea(remainder));
        _history.Record($"{T.esE()}{remainderArea.ToString()}{T.bQk()}");
        _history.Record($"{T.ese()}{entities.Count}");
        _drawing.AddEntitiesWithUndo(entities, T.esF());
        _drawing.Selection.ResetSelection(_drawing.Entities);
    }

    /// <summary>
    /// Converts both world points to screen space and draws one line.
    /// </summary>
    private static void DrawSegment(
        SKCanvas canvas,
        ViewTransform transform,
        SKPaint paint,
        ScPoint source,
        ScPoint target) =>
        canvas.DrawLine(
            transform.WorldToScreen(source),
            transform.WorldToScreen(target),
            paint);

    /// <summary>
    /// Draws an open chain of n - 1 segments. Lists with fewer than two points draw nothing.
    /// </summary>
    private static void DrawPointPolyline(
        SKCanvas canvas,
        ViewTransform transform,
        SKPaint paint,
        IReadOnlyList<ScPoint> points)
    {
        for (var index = 0; index < points.Count - 1; index++)
        {
            canvas.DrawLine(
                transform.WorldToScreen(points[index]),
                transform.WorldToScreen(points[index + 1]),
                paint);
        }
    }

    /// <summary>
    /// Callout box starts 12 pixels right of and below the cursor. It is the text width plus 12
    /// wide and a fixed 20 tall, and the text baseline sits 15 pixels from its top.
    /// </summary>
    private static void DrawAreaCallout(
        SKCanvas canvas,
        ViewTransform transform,
        bool isDark,
        ScPoint markerAnchor,
        StripOffset offset)
    {
        var anchor = transform.WorldToScreen(markerAnchor);

        using var backgroundPaint = new SKPaint
        {
            Color = isDark
                ? new SKColor(20, 28, 35, 210)
                : new SKColor(245, 245, 245, 220),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        using var borderPaint = new SKPaint
        {
            Color = isDark ? SKColors.LightGray : SKColors.DimGray,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        using var textPaint = new SKPaint
        {
            Color = isDark ? SKColors.White : SKColors.Black,
            IsAntialias = true,
            TextSize = 12,
            TextAlign = SKTextAlign.Left
        };

        var text = T.esf() +
                         offset.PreviewDistance.ToString() +
                         T.esG() +
                         offset.StripArea.ToString();
        var textBounds = new SKRect();
        textPaint.MeasureText(text, ref textBounds);
        var rect = SKRect.Create(
            anchor.X + 12,
            anchor.Y + 12,
            textBounds.Width + 12,
            20);
        canvas.DrawRoundRect(rect, 3, 3, backgroundPaint);
        canvas.DrawRoundRect(rect, 3, 3, borderPaint);
        canvas.DrawText(
            text,
            rect.Left + 6,
            rect.Top + 15,
            textPaint);
    }

    /// <summary>
    /// Same layout as the offset callout, but it shows the cut and remainder areas of a line split.
    /// </summary>
    private static void DrawAreaCallout(
        SKCanvas canvas,
        ViewTransform transform,
        bool isDark,
        ScPoint markerAnchor,
        LineSplit split)
    {
        var anchor = transform.WorldToScreen(markerAnchor);

        using var backgroundPaint = new SKPaint
        {
            Color = isDark
                ? new SKColor(20, 28, 35, 210)
                : new SKColor(245, 245, 245, 220),
            Style = SKPaintStyle.Fill,
            IsAntialias = true
        };

        using var borderPaint = new SKPaint
        {
            Color = isDark ? SKColors.LightGray : SKColors.DimGray,
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };

        using var textPaint = new SKPaint
        {
            Color = isDark ? SKColors.White : SKColors.Black,
            IsAntialias = true,
            TextSize = 12,
            TextAlign = SKTextAlign.Left
        };

        var text = T.esg() +
                         split.CutArea.ToString() +
                         T.esH() +
                         split.RemainderArea.ToString();
        var textBounds = new SKRect();
        textPaint.MeasureText(text, ref textBounds);
        var rect = SKRect.Create(
            anchor.X + 12,
            anchor.Y + 12,
            textBounds.Width + 12,
            20);
        canvas.DrawRoundRect(rect, 3, 3, backgroundPaint);
        canvas.DrawRoundRect(rect, 3, 3, borderPaint);
        canvas.DrawText(
            text,
            rect.Left + 6,
            rect.Top + 15,
            textPaint);
    }

    /// <summary>
    /// Three labels: the cut area at the cut lot's centroid, the target 3.75 units below it, and
    /// the remainder area at the remainder lot's centroid. They are produced lazily when the caller
    /// enumerates them.
    /// </summary>
    private IEnumerable<ScEntity> BuildAreaLabels(PartitionSubdivisionSolveResult split)
    {
        var cutPoint = _tracer.ComputeCentroid(split.CutLot!.Vertices);
        var remainderPoint = _tracer.ComputeCentroid(split.RemainderLot!.Vertices);

        yield return new ScDText(
            cutPoint,
            $"{T.FsH()}{split.CutArea.ToString()}{T.CHx()}",
            2.5f,
            T.hT(),
            T.bHx(),
            T.bHv(),
            -1f,
            null);
        yield return new ScDText(
            cutPoint.Translate(0f, -3.75f),
            $"{T.Fsh()}{ResolveCurrentAreaTarget().ToString()}{T.Bbb()}",
            2f,
            T.hT(),
            T.bHx(),
            T.bHv(),
            -1f,
            null);
        yield return new ScDText(
            remainderPoint,
            $"{T.FsI()}{split.RemainderArea.ToString()}{T.CHx()}",
            2.5f,
            T.hT(),
            T.bHx(),
            T.bHv(),
            -1f,
            null);
    }

    /// <summary>
    /// In the adjust-area operation the target is the adjustment area when AdjustArea is set, and
    /// zero otherwise. Every other operation uses TargetArea.
    /// </summary>
    private double ResolveCurrentAreaTarget()
    {
        if (_options.SimpleOperation == PartitionSimpleOperation.AdjustArea)
        {
            var delta = _options.AdjustmentAddsArea
                ? _options.AdjustmentArea
                : _options.AdjustmentArea;
            return _options.AdjustArea ? delta : 0;
        }

        return _options.TargetArea;
    }

    /// <summary>
    /// Returns an empty list and sets the error when the options cannot give any portions.
    /// </summary>
    private List<double> BuildPortionAreas(double totalArea, out string error)
    {
        error = string.Empty;
        var areas = new List<double>();

        if (_options.ComplexMethod == PartitionComplexMethod.AreaPerPortion)
        {
            if (_options.AreaPerPortion <= 0)
            {
                error = T.esh();
                return areas;
            }

            if (_options.AreaPerPortion > totalArea)
            {
                error = $"{T.esI()}{_options.AreaPerPortion.ToString()}{T.esi()}{totalArea.ToString()}{T.bKp()}";
                return areas;
            }

            // The portion count is truncated. For example, 350 / 100 gives 3 portions and a
            // leftover of 50.
            var count = (int)(totalArea / _options.AreaPerPortion);
            var leftover = totalArea - _options.AreaPerPortion * count;
            // Distribution adds half the leftover to the first and last portions, so 350 / 100
            // gives [125, 100, 125]. A single portion takes the whole leftover.
            if (_options.DistributeRemainder && leftover > 0 && count > 0)
            {
                var half = leftover / 2d;
                if (count == 1)
                {
                    areas.Add(_options.AreaPerPortion + leftover);
                }
                else
                {
                    areas.Add(_options.AreaPerPortion + half);
                    for (var index = 1; index < count - 1; index++)
                    {
                        areas.Add(_options.AreaPerPortion);
                    }

                    areas.Add(_options.AreaPerPortion + half);
                }
            }
            else
            {
                for (var index = 0; index < count; index++)
                {
                    areas.Add(_options.AreaPerPortion);
                }
            }
        }
        else
        {
            // Equal portions need a count from 2 to 1000. For example, 1000 split 4 ways gives
            // four portions of 250.
            if (_options.NumberOfPortions < 2 || _options.NumberOfPortions > 1000)
            {
                error = T.esJ();
                return areas;
            }

            var portionArea = totalArea / _options.NumberOfPortions;
            for (var index = 0; index < _options.NumberOfPortions; index++)
            {
                areas.Add(portionArea);
            }
        }

        // Ensures an empty list always comes with an error message for the caller to record.
        if (areas.Count == 0)
        {
            error = T.esj();
        }

        return areas;
    }

    /// <summary>
    /// Vectors shorter than 1e-9 return the zero vector. For example, (3, 4) becomes (0.6, 0.8).
    /// </summary>
    private static ScPoint Normalize(ScPoint vector)
    {
        var length = Math.Sqrt(vector.PreciseX * vector.PreciseX + vector.PreciseY * vector.PreciseY);
        if (length <= 1e-9)
        {
            return new ScPoint(0f, 0f, 0f);
        }

        return new ScPoint(vector.PreciseX / length, vector.PreciseY / length, 0d);
    }

    /// <summary>
    /// Points within 0.001 of any edge count as inside. Other points use the even-odd ray test
    /// toward +x.
    /// </summary>
    private static bool ContainsPoint(IReadOnlyList<ScPoint> vertices, ScPoint point)
    {
        for (var index = 0; index < vertices.Count; index++)
        {
            if (DistanceToSegment(point, vertices[index], vertices[(index + 1) % vertices.Count]) <= 0.001)
            {
                return true;
            }
        }

        var inside = false;
        for (int index = 0, previous = vertices.Count - 1; index < vertices.Count; previous = index++)
        {
            var current = vertices[index];
            var prior = vertices[previous];
            var deltaY = prior.PreciseY - current.PreciseY;
            // An edge counts only when it straddles the point's Y. That already excludes
            // horizontal edges, and the Epsilon substitution just keeps the division defined.
            if ((current.PreciseY > point.PreciseY) != (prior.PreciseY > point.PreciseY) &&
                point.PreciseX < (prior.PreciseX - current.PreciseX) * (point.PreciseY - current.PreciseY) /
                (deltaY == 0d ? double.Epsilon : deltaY) + current.PreciseX)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Projects the point onto the segment with t clamped to [0, 1]. For example, (5, 3) against
    /// (0,0) to (10,0) gives t = 0.5 and a distance of 3. Degenerate segments measure to the start
    /// point.
    /// </summary>
    private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        var deltaX = end.PreciseX - start.PreciseX;
        var deltaY = end.PreciseY - start.PreciseY;
        var lengthSquared = deltaX * deltaX + deltaY * deltaY;
        if (lengthSquared <= 1e-9)
        {
            return ScPoint.PreciseDistance(point, start);
        }

        var t = ((point.PreciseX - start.PreciseX) * deltaX + (point.PreciseY - start.PreciseY) * deltaY) / lengthSquared;
        t = Math.Clamp(t, 0d, 1d);
        return ScPoint.PreciseDistance(point, new ScPoint(start.PreciseX + t * deltaX, start.PreciseY + t * deltaY, 0d));
    }

    /// <summary>
    /// Relaciona o indice selecionado ao texto apresentado de 1 a N.
    /// </summary>
    private string PortionLabel(int index)
    {
        // Edge i runs from vertex i+1 to vertex i+2, wrapping at the end. For example, index 3 of
        // 4 edges is labelled 4 and 1. Without a boundary, the bare index is shown.
        var count = _boundary?.Boundary.Count ?? 0;
        if (count <= 0)
        {
            return index.ToString(CultureInfo.InvariantCulture);
        }

        var start = index + 1;
        var end = ((index + 1) % count) + 1;
        return $"{start}{T.BBk()}{end}";
    }

    /// <summary>
    /// True for every simple operation except offset. These are the modes that need a valid area
    /// target.
    /// </summary>
    private bool IsAreaTargetMode() =>
        _options.Mode == PartitionMode.Simple &&
        _options.SimpleOperation != PartitionSimpleOperation.Offset;

    /// <summary>
    /// Simple area modes that do not use angle sweep cut through a vertex.
    /// </summary>
    private bool UsesVertexCut() =>
        _options.Mode == PartitionMode.Simple &&
        _options.SimpleOperation != PartitionSimpleOperation.Offset &&
        !IsAngleSweep();

    /// <summary>
    /// Angle sweep applies only in simple mode. The complex paths ignore CutMethod.
    /// </summary>
    private bool IsAngleSweep() =>
        _options.Mode == PartitionMode.Simple &&
        _options.CutMethod == PartitionCutMethod.AngleSweep;
}
