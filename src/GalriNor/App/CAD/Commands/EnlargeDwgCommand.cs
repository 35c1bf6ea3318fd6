/*
 * Runs an interactive enlarge command that picks one boundary entity and scales it in one of two
 * ways: by a typed base size at a picked point, or to fit a distance measured from a picked
 * center. Text input and clicks drive a private state machine held in _step. Each transition
 * clears the hover point, so previews and Enter-confirmation only use cursor positions from the
 * current step. Draw renders a translated and scaled preview from the same ratios the confirm
 * paths compute, except in the factor step, where the preview ratio comes from a sidecar setting.
 * Each successful path hands an EnlargeDwgOptions to the engine and marks the command complete.
 */
using System.Globalization;
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.CAD.Commands;

public sealed class EnlargeDwgCommand : ICadCommand, IObjectPickCommand, IUsesPointInputSnapCommand, ISnapPointProvider
{
    /// <summary>
    /// Steps of the two flows. Idle picks the entity and AwaitingMode reads the option. The factor
    /// flow then runs AwaitingFactor and PickingFactorBase. The fill flow takes a center pick and
    /// then a second pick: AwaitingCircleCenter and PickingCircleRadius for circles,
    /// AwaitingPolylineEdge and PickingPolylineTarget otherwise.
    /// </summary>
    private enum EnlargeState
    {
        Idle,
        AwaitingMode,
        AwaitingFactor,
        PickingFactorBase,
        AwaitingCircleCenter,
        PickingCircleRadius,
        AwaitingPolylineEdge,
        PickingPolylineTarget,
    }

    private readonly CadDrawing _host;
    private readonly CommandHistory _message;
    private readonly CadNodSidecarData? _nodData;
    private readonly DwgEnlargementEngine _enlargementService;

    /// <summary>
    /// Current step; PromptForCurrentStep always resets it to Idle.
    /// </summary>
    private EnlargeState _step = EnlargeState.Idle;
    /// <summary>
    /// Set only after PickObject accepts a boundary entity; while null, Draw renders nothing.
    /// </summary>
    private ScEntity? _selectedEntity;
    /// <summary>
    /// First point of the fill flows; it is both the start of the measured distance and the point
    /// the entity is scaled about.
    /// </summary>
    private ScPoint _centerRef;
    /// <summary>
    /// Last cursor position from HandlePointMove, distinct from the anchor exposed by
    /// SnapReferencePoint; cleared on every step change and on Cancel.
    /// </summary>
    private ScPoint? _snapReferencePoint;

    public EnlargeDwgCommand(
        CadDrawing host,
        CommandHistory message,
        CadNodSidecarData? nodData,
        DwgEnlargementEngine? enlargementService = null)
    {
        _host = host;
        _message = message;
        _nodData = nodData;
        _enlargementService = enlargementService ?? new DwgEnlargementEngine();
    }

    public string Name => StringTable.EnlargeDwgCommand;
    public CadToolKind Tool => CadToolKind.Range;
    public bool IsComplete { get; private set; }
    /// <summary>
    /// Object picking is active only in the Idle step of a command that has not completed.
    /// </summary>
    public bool IsPickingObject => _step == EnlargeState.Idle && !IsComplete;
    public bool AllowObjectSnap => _step != EnlargeState.Idle;

    /// <summary>
    /// During the second pick of either fill flow, the stored center is exposed as the snap
    /// reference so the measured distance starts there.
    /// </summary>
    public ScPoint? SnapReferencePoint
        => _step is EnlargeState.PickingCircleRadius or EnlargeState.PickingPolylineTarget
            ? _centerRef
            : null;

    /// <summary>
    /// Maps each step to a CadToolMode; every step after AwaitingFactor falls to Draw.
    /// </summary>
    public CadToolMode InputMode
        => _step switch
        {
            EnlargeState.Idle => CadToolMode.Select,
            EnlargeState.AwaitingMode => CadToolMode.Rotate,
            EnlargeState.AwaitingFactor => CadToolMode.Move,
            _ => CadToolMode.Draw,
        };

    public void Start()
    {
        _message.Record(StringTable.EnlargeDwgIntro);
        PromptForCurrentStep();
    }

    public bool HandleTextInput(string input)
    {
        // Input is trimmed, so option words and numbers still match with surrounding spaces, and
        // whitespace-only input counts as a blank entry.
        var text = input.Trim();
        if (_step == EnlargeState.Idle)
        {
            // A blank entry with nothing picked ends the command; any other text just repeats the
            // selection prompt.
            if (string.IsNullOrWhiteSpace(text))
            {
                _message.Record(StringTable.EnlargeDwgNoObject);
                IsComplete = true;
                return true;
            }
            PromptForCurrentStep();
            return true;
        }

        if (_step == EnlargeState.AwaitingMode)
        {
            // Full and short option words are matched case-insensitively. Any other text,
            // including a number, repeats the ratio prompt without leaving this step.
            if (text.Equals(StringTable.DistanceOption(), StringComparison.OrdinalIgnoreCase)
                || text.Equals(StringTable.DistanceOptionShort(), StringComparison.OrdinalIgnoreCase))
            {
                _step = EnlargeState.AwaitingFactor;
                _snapReferencePoint = null;
                _message.Record(StringTable.EnlargeDwgInputBaseSize);
                return true;
            }
            if (text.Equals(StringTable.EnlargeDwgFillSizeOption, StringComparison.OrdinalIgnoreCase)
                || text.Equals(StringTable.EnlargeDwgFillSizeOptionShort, StringComparison.OrdinalIgnoreCase))
            {
                BeginCenteredCircleFlow();
                return true;
            }
            _message.Record(StringTable.EnlargeDwgInputRatio);
            return true;
        }

        if (_step == EnlargeState.AwaitingFactor)
        {
            // Parsing uses the invariant culture; zero, negative and unparsable values keep this
            // step and re-prompt. The parsed value is what PickingFactorBase applies as the
            // factor.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _baseSizeValue)
                || _baseSizeValue <= 0)
            {
                _message.Record(StringTable.EnlargeDwgInputBaseSize);
                return true;
            }
            _step = EnlargeState.PickingFactorBase;
            _snapReferencePoint = null;
            _message.Record(StringTable.EnlargeDwgPickCenter);
            return true;
        }

        // Only reached in the picking steps. A blank entry confirms at the last hover point in a
        // second-pick step and otherwise ends the command.
        if (string.IsNullOrWhiteSpace(text))
        {
            if (TryConfirmFromSnapReference())
            {
                return true;
            }

            IsComplete = true;
            return true;
        }

        // Non-empty text in a picking step is left unhandled for the caller.
        return false;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        if (IsComplete)
        {
            return;
        }

        switch (_step)
        {
            case EnlargeState.Idle:
                PickObject(worldPoint);
                break;
            case EnlargeState.PickingFactorBase:
                // A click at the world origin ends the command instead of being used as a base
                // point.
                if (IsZeroOriginRejected(worldPoint, StringTable.EnlargeDwgOriginPointRejected))
                {
                    break;
                }
                // Factor mode passes the typed base size directly as the factor and the clicked
                // point as the base. Example: typing 2 and clicking (10,5) sends factor 2 with
                // base point (10,5).
                ApplyAndReportResult(new EnlargeDwgOptions(
                    _selectedEntity,
                    TextFindDirection.Forward,
                    _baseSizeValue,
                    worldPoint,
                    StringTable.EnlargeDwgScaledByFactor + FormatRatio(_baseSizeValue)));
                break;
            case EnlargeState.AwaitingCircleCenter:
                if (IsZeroOriginRejected(worldPoint, StringTable.EnlargeDwgOriginPointRejected))
                {
                    break;
                }
                // Stores the center and waits for a second point whose distance from it defines
                // the new size.
                _centerRef = worldPoint;
                _step = EnlargeState.PickingCircleRadius;
                _snapReferencePoint = null;
                _message.Record(StringTable.EnlargeDwgPickCenterRef);
                break;
            case EnlargeState.PickingCircleRadius:
                if (IsZeroOriginRejected(worldPoint, StringTable.EnlargeDwgInvalidReferencePoint))
                {
                    break;
                }
                ConfirmCircleCenterRef(worldPoint);
                break;
            case EnlargeState.AwaitingPolylineEdge:
                if (IsZeroOriginRejected(worldPoint, StringTable.EnlargeDwgOriginPointRejected))
                {
                    break;
                }
                // Same as the circle flow, but ConfirmCircleRadiusRef compares the second point's
                // distance with the polyline's vertex span.
                _centerRef = worldPoint;
                _step = EnlargeState.PickingPolylineTarget;
                _snapReferencePoint = null;
                _message.Record(StringTable.EnlargeDwgFillSizePickCenterRef);
                break;
            case EnlargeState.PickingPolylineTarget:
                if (IsZeroOriginRejected(worldPoint, StringTable.EnlargeDwgInvalidReferencePoint))
                {
                    break;
                }
                ConfirmCircleRadiusRef(worldPoint);
                break;
        }
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
        _snapReferencePoint = worldPoint;
    }

    public void Draw(SKCanvas canvas, ViewTransform viewport, bool dashed)
    {
        // Nothing is previewed until an entity is picked and the cursor has moved during the
        // current step.
        if (_selectedEntity is null || _snapReferencePoint is not { } reference)
        {
            return;
        }

        switch (_step)
        {
            case EnlargeState.PickingFactorBase:
                // The factor-step preview uses TryGetPreviewRatio rather than the typed size
                // itself.
                if (TryGetPreviewRatio(out var previewRatio))
                {
                    PreviewScale(canvas, viewport, reference, previewRatio, dashed);
                }
                break;
            case EnlargeState.AwaitingCircleCenter:
            case EnlargeState.AwaitingPolylineEdge:
                // Before the center is chosen, the preview shows the entity unscaled, with its
                // origin moved to the cursor.
                PreviewScale(canvas, viewport, reference, 1d, dashed);
                break;
            case EnlargeState.PickingCircleRadius:
                EntityDrawing.DrawDashedLine(canvas, viewport, _centerRef, reference, dashed);
                // The ratio is the new radius over the current one: with radius 5 and the cursor
                // 15 units from the center, the preview scales by 3. Radii up to 1e-6 skip the
                // preview.
                if (_selectedEntity is ScCircle circle && circle.Radius > 1e-6)
                {
                    var circleRatio = ScPoint.PreciseDistance(_centerRef, reference) / circle.Radius;
                    PreviewScale(canvas, viewport, _centerRef, circleRatio, dashed);
                }
                break;
            case EnlargeState.PickingPolylineTarget:
                EntityDrawing.DrawDashedLine(canvas, viewport, _centerRef, reference, dashed);
                if (_selectedEntity is ScPolyline polyline && polyline.Vertices is { Count: >= 3 })
                {
                    // Uses the first-to-third vertex distance as the reference length, the same
                    // value ConfirmCircleRadiusRef divides by.
                    var baseLength = ScPoint.PreciseDistance(polyline.Vertices[0], polyline.Vertices[2]);
                    if (baseLength > 1e-6)
                    {
                        var polylineRatio = ScPoint.PreciseDistance(_centerRef, reference) / baseLength;
                        PreviewScale(canvas, viewport, _centerRef, polylineRatio, dashed);
                    }
                }
                break;
        }
    }

    public void Cancel()
    {
        _snapReferencePoint = null;
        IsComplete = true;
    }

    private void PickObject(ScPoint worldPoint)
    {
        // Hit testing uses the host's pick tolerance in screen pixels.
        var hits = _host.HitTestEntities(worldPoint, _host.PickToleranceScreenPixels);
        if (hits.Count == 0)
        {
            _message.Record(StringTable.EnlargeDwgNoObject);
            PromptForCurrentStep();
            return;
        }

        // Boundary entities among the hits are ranked by the click's distance to their outline. If
        // none qualify, the first hit is taken only so the check below can report it as
        // unsupported.
        var entity = hits
            .Where(DwgEnlargementEngine.IsBoundaryEntity)
            .OrderBy(candidate => DistanceToEntity(candidate, worldPoint))
            .FirstOrDefault() ?? hits[0];
        if (!DwgEnlargementEngine.IsBoundaryEntity(entity))
        {
            _message.Record(StringTable.EnlargeDwgUnsupportedObject);
            PromptForCurrentStep();
            return;
        }

        _selectedEntity = entity;
        _step = EnlargeState.AwaitingMode;
        _snapReferencePoint = null;
        _message.Record(StringTable.EnlargeDwgInputRatio);
    }

    /// <summary>
    /// Distance from a point to an entity outline, used to rank hits. Types other than circles and
    /// closed four-vertex polylines get positive infinity and so sort last.
    /// </summary>
    private static double DistanceToEntity(ScEntity entity, ScPoint point)
    {
        if (entity is ScCircle circle)
        {
            // Distance to the circumference: for a radius-5 circle, points 7 and 3 units from the
            // center both score 2.
            return Math.Abs(ScPoint.PreciseDistance(circle.Center, point)
                            - circle.Radius);
        }

        // Only closed polylines with exactly four vertices are measured; the modulo wraps the last
        // edge back to vertex 0.
        if (entity is ScPolyline polyline
            && polyline.IsClosed
            && polyline.Vertices is { Count: 4 })
        {
            var min = double.PositiveInfinity;
            for (var index = 0; index < polyline.Vertices.Count; index++)
            {
                min = Math.Min(
                    min,
                    DistanceToSegment(
                        point,
                        polyline.Vertices[index],
                        polyline.Vertices[(index + 1) % polyline.Vertices.Count]));
            }

            return min;
        }

        return double.PositiveInfinity;
    }

    /// <summary>
    /// Shortest distance from a point to a segment, found by projecting onto the segment's line and
    /// clamping to the ends.
    /// </summary>
    private static double DistanceToSegment(
        ScPoint point,
        ScPoint start,
        ScPoint end)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var lengthSquared = dx * dx + dy * dy;
        // A segment whose squared length is at most 1e-6 is treated as the single point start.
        if (lengthSquared <= 1e-6)
        {
            return ScPoint.PreciseDistance(point, start);
        }

        // Example: point (1,1) and segment (0,0)-(2,0) give t = 2/4 = 0.5, nearest point (1,0) and
        // distance 1. A t below 0 or above 1 is clamped to an endpoint.
        var t = (((point.PreciseX - start.PreciseX) * dx)
                 + ((point.PreciseY - start.PreciseY) * dy))
                / lengthSquared;
        t = Math.Clamp(t, 0d, 1d);
        return ScPoint.PreciseDistance(
            point,
            new ScPoint(
                start.PreciseX + (t * dx),
                start.PreciseY + (t * dy),
                0d));
    }

    /// <summary>
    /// Returns to object selection whatever the current step, and re-issues the select prompt.
    /// </summary>
    private void PromptForCurrentStep()
    {
        _step = EnlargeState.Idle;
        _message.Record(StringTable.EnlargeDwgSelectObject);
    }

    private void BeginCenteredCircleFlow()
    {
        // Circles go to the center-pick flow; every other accepted entity goes to the polyline
        // flow.
        if (_selectedEntity is ScCircle)
        {
            _step = EnlargeState.AwaitingCircleCenter;
            _snapReferencePoint = null;
            _message.Record(StringTable.EnlargeDwgPickCenter);
        }
        else
        {
            _step = EnlargeState.AwaitingPolylineEdge;
            _snapReferencePoint = null;
            _message.Record(StringTable.EnlargeDwgCircleRadiusRef);
        }
    }

    /// <summary>
    /// Circle flow result: the ratio is the distance from the center to the picked point over the
    /// circle radius, with _centerRef as base.
    /// </summary>
    private void ConfirmCircleCenterRef(ScPoint point)
    {
        if (_selectedEntity is not ScCircle circle)
        {
            _message.Record(StringTable.EnlargeDwgSelectionLost);
            IsComplete = true;
            return;
        }

        // Example: radius 4 and a point picked 10 units from the center give ratio 2.5.
        var ratio = ScPoint.PreciseDistance(_centerRef, point) / circle.Radius;
        ApplyAndReportResult(new EnlargeDwgOptions(
            _selectedEntity,
            TextFindDirection.Backward,
            ratio,
            _centerRef,
            StringTable.EnlargeDwgCompleted));
    }

    /// <summary>
    /// Polyline flow result: the ratio is the picked distance over the distance between vertices 0
    /// and 2.
    /// </summary>
    private void ConfirmCircleRadiusRef(ScPoint point)
    {
        if (_selectedEntity is not ScPolyline polyline || polyline.Vertices.Count < 3)
        {
            _message.Record(StringTable.EnlargeDwgSelectionLost);
            IsComplete = true;
            return;
        }

        // Example: vertices (0,0), (3,0), (3,4), (0,4) give a base of 5, so a point 10 units from
        // the center gives ratio 2.
        var baseRadius = ScPoint.PreciseDistance(
            polyline.Vertices[0],
            polyline.Vertices[2]);
        var distance = ScPoint.PreciseDistance(_centerRef, point);
        // A base length of 1e-6 or less ends the command with a message instead of dividing by it.
        if (baseRadius <= 1e-6)
        {
            _message.Record(StringTable.EnlargeDwgInvalidReferencePoint);
            IsComplete = true;
            return;
        }

        ApplyAndReportResult(new EnlargeDwgOptions(
            _selectedEntity,
            TextFindDirection.Backward,
            distance / baseRadius,
            _centerRef,
            StringTable.EnlargeDwgCompleted));
    }

    /// <summary>
    /// Runs the engine with the host and sidecar data, then records its message and any relabel
    /// message. The command completes whether or not the engine succeeded.
    /// </summary>
    private void ApplyAndReportResult(EnlargeDwgOptions options)
    {
        var result = _enlargementService.Enlarge(
            _host,
            _nodData,
            options);

        _message.Record(result.Message);
        if (!string.IsNullOrWhiteSpace(result.RelabelMessage))
        {
            _message.Record(result.RelabelMessage!);
        }
        IsComplete = true;
    }

    private bool IsZeroOriginRejected(ScPoint point, string promptAfterWarning)
    {
        // A point passes if either X or Y is farther than 1e-6 from zero; Z is not checked.
        if (Math.Abs(point.PreciseX) > 1e-6 || Math.Abs(point.PreciseY) > 1e-6)
        {
            return false;
        }

        // The given prompt is recorded and the command ends; callers do not retry.
        _message.Record(promptAfterWarning);
        IsComplete = true;
        return true;
    }

    private static string FormatRatio(double ratio)
    {
        // Invariant formatting keeps the decimal point consistent with how the factor was parsed.
        return ratio.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// In the two second-pick steps, a blank entry stands in for a click at the last hover point.
    /// The point is sent through HandlePointInput, so the origin check and confirmation run
    /// unchanged.
    /// </summary>
    private bool TryConfirmFromSnapReference()
    {
        if (_snapReferencePoint is not { } reference)
        {
            return false;
        }

        switch (_step)
        {
            case EnlargeState.PickingCircleRadius:
                HandlePointInput(reference);
                return true;
            case EnlargeState.PickingPolylineTarget:
                HandlePointInput(reference);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Base size typed in AwaitingFactor; it stays 0 until a positive value is parsed.
    /// </summary>
    private double _baseSizeValue;

    /// <summary>
    /// The factor-step preview ratio is the configured PipeCover value over the typed base size,
    /// with 1000 used when unset. Example: a base size of 500 previews at 2.
    /// </summary>
    private bool TryGetPreviewRatio(out double ratio)
    {
        ratio = 0d;

        if (_baseSizeValue <= 1e-6)
        {
            return false;
        }

        var targetValue = GetConfiguredValue(StringTable.PipeCover, 1000d);
        ratio = targetValue / _baseSizeValue;
        // Returns false for infinite, NaN or near-zero ratios.
        return double.IsFinite(ratio) && Math.Abs(ratio) > 1e-6;
    }

    /// <summary>
    /// Reads a number from the string values the sidecar store collects for PlottingSide; a missing
    /// key or unparsable text yields the fallback.
    /// </summary>
    private double GetConfiguredValue(string key, double fallback)
    {
        var settings = SidecarStore.CollectStringValues(_nodData, StringTable.PlottingSide);
        return settings.TryGetValue(key, out var raw)
               && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Draws the selected entity moved so its origin lands on reference, then scaled about
    /// reference by ratio.
    /// </summary>
    private void PreviewScale(
        SKCanvas canvas,
        ViewTransform viewport,
        ScPoint reference,
        double ratio,
        bool dashed)
    {
        if (_selectedEntity is null
            || !double.IsFinite(ratio)
            || Math.Abs(ratio) <= 1e-6)
        {
            return;
        }

        var origin = GetEntityOrigin(_selectedEntity);
        var deltaX = reference.PreciseX - origin.PreciseX;
        var deltaY = reference.PreciseY - origin.PreciseY;

        EntityDrawing.DrawEntities(
            canvas,
            viewport,
            new SingleItemList<ScEntity>(_selectedEntity),
            entity =>
            {
                // Translating first puts the origin on reference, so scaling about reference keeps
                // that origin fixed there.
                entity.Translate(deltaX, deltaY);
                entity.ScaleAbout(reference, ratio);
            },
            dashed);
    }

    /// <summary>
    /// Anchor used to place the preview: the circle center, the first polyline vertex, or the world
    /// origin otherwise.
    /// </summary>
    private static ScPoint GetEntityOrigin(ScEntity entity)
    {
        switch (entity)
        {
            case ScCircle circle:
                return circle.Center;
            case ScPolyline polyline:
                return polyline.Vertices is { Count: > 0 } vertices ? vertices[0] : new ScPoint(0f, 0f, 0f);
            default:
                return new ScPoint(0f, 0f, 0f);
        }
    }
}
