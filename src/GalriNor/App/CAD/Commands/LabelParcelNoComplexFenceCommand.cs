/*
 * Labels parcels along a fence the user draws. After the user picks the fence points and submits
 * empty text, it collects the straight lines and open straight polylines that cross the fence. It
 * drops duplicates and boundaries too close together along the fence direction, then sorts the
 * rest from the fence start. It places one parcel-number label before the first boundary, one
 * between each consecutive pair and one after the last; double-row mode puts two labels at each of
 * those positions, and optional area text comes from tracing the partition at each label point.
 * The shared options object is advanced by the label count and handed to the persist callback, and
 * a timestamped log file records each step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CadImport;
using Collections;
using Geometry;
using Localization;
using ParcelImport;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using SKCanvas = SkiaSharp.SKCanvas;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// The host drives it through Start, then HandlePointInput and HandlePointMove for each pick, then
/// either HandleTextInput with blank text to generate or Cancel. IsComplete becomes true on every
/// finishing path, whether or not labels were made.
/// </summary>
public sealed class LabelParcelNoComplexFenceCommand : ICadCommand, IUsesPointInputSnapCommand
{
    private const string ParcelNoLayerKey = "ParcelNo";
    private const string AreaLayerKey = "Area";
    /// <summary>
    /// Shared tolerance for spotting a closed fence, matching duplicate endpoints, detecting
    /// bulges, counting a touch as an intersection and rejecting a traced area.
    /// </summary>
    private const double Epsilon = 1e-6;

    private readonly CadDrawing _workspace;
    private readonly CommandHistory _status;
    private readonly LabelFactory _labelFactory = new();
    private readonly PartitionTracer _partitionTracer = new();
    /// <summary>
    /// Holds the picked fence points and draws the rubber-band preview; FencePoints reads its
    /// Points list as the fence polyline used by every crossing test.
    /// </summary>
    private readonly PolylineBuilder _fencePreview = new();
    /// <summary>
    /// Optional callback invoked with _options on every finish, including cancel; on success
    /// numbering has already been advanced when it runs.
    /// </summary>
    private readonly Action<LabelParcelNoOptions>? _persistOptions;
    private readonly string _logPath;
    /// <summary>
    /// AdvanceLabelNumbering changes this object's members in place, so the caller's options object
    /// carries the next starting number.
    /// </summary>
    private readonly LabelParcelNoOptions _options;
    private bool _isComplete;
    private IReadOnlyList<ScPoint> FencePoints => _fencePreview.Points;

    public LabelParcelNoComplexFenceCommand(CadDrawing workspace, CommandHistory status, LabelParcelNoOptions options, Action<LabelParcelNoOptions>? persistOptions = null)
    {
        _workspace = workspace;
        _status = status;
        _options = options;
        _persistOptions = persistOptions;
        // The path is fixed when the command is built, so every step of one run goes to the same
        // file.
        _logPath = BuildLogPath();
    }

    public string Name => StringTable.LabelParcelNoComplexFenceCommandName;

    public CadToolKind Tool => CadToolKind.Toggle;

    public bool IsComplete
    {
        get => _isComplete;
        private set => _isComplete = value;
    }

    public CadToolMode InputMode => CadToolMode.Draw;

    public bool UsesPointInputSnap => true;

    public bool AllowObjectSnap => true;

    /// <summary>
    /// Writes the option snapshot to the log and shows the prompts; no fence state is touched here.
    /// </summary>
    public void Start()
    {
        AppendLog(StringTable.LabelParcelNoFenceWaitForFence);
        AppendLog($"{StringTable.LabelParcelNoFenceStepStart}{_options.Prefix}{StringTable.LogParcelNumberLabel}{_options.ParcelNumber}{StringTable.LogIsAlphabeticLabel}{_options.IsAlphabetic}{StringTable.ListSeparator()}{StringTable.LogIsNumericLabel}{_options.IsNumeric}{StringTable.LogAlphabeticSuffixLabel}{_options.AlphabeticSuffix}{StringTable.LogNumericSuffixLabel}{_options.NumericSuffix}{StringTable.FieldSeparator}{StringTable.LogIncrementLabel}{_options.Increment}{StringTable.LogShowAreaLabel}{_options.ShowArea}{StringTable.LogAreaPrefixLabel}{_options.AreaPrefix}{StringTable.LogAreaSuffixLabel}{_options.AreaSuffix}{StringTable.FieldSeparator}{StringTable.LogTextHeightLabel}{_options.ParcelTextHeight.ToString(CultureInfo.InvariantCulture)}{StringTable.LogDoubleRowLabel}{_options.IsDoubleRow}{StringTable.LogContinuousLabel}{_options.IsContinuesMode}");
        _status.Record(StringTable.LabelParcelNoComplexFenceCommandPrompt);
        _status.Record(StringTable.GenericSeeLog + _logPath);
        _status.Record(StringTable.LabelParcelNoComplexFenceCommandHint);
    }

    /// <summary>
    /// Non-blank text is not consumed and returns false. Blank text ends point picking and returns
    /// true: zero points cancels, one point reports that two are needed, and two or more generate
    /// labels.
    /// </summary>
    public bool HandleTextInput(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (FencePoints.Count < 2)
        {
            FinishWithoutOutput(FencePoints.Count == 0
                ? StringTable.GenericCommandWasCanceled
                : StringTable.LabelParcelNoFenceStepNeedTwoPoints);
            return true;
        }

        GenerateLabelsAlongFence();
        return true;
    }

    /// <summary>
    /// Logs the zero-based index of the new vertex, which is Count - 1 after the add.
    /// </summary>
    public void HandlePointInput(ScPoint point)
    {
        _fencePreview.AddPoint(point);
        AppendLog($"{StringTable.LabelParcelNoComplexFenceFeedbackPickedPoint}{_fencePreview.Count - 1}{StringTable.LabelParcelNoComplexFenceFeedbackPickedPointSeparator}{FormatPoint(point)}");
        _status.Record(StringTable.LabelParcelNoFenceFeedbackPicked);
    }

    public void HandlePointMove(ScPoint point)
    {
        // Only feeds the cursor position to the preview; nothing is generated here.
        _fencePreview.SetRubberPoint(point);
    }

    public void Draw(SKCanvas canvas, ViewTransform transform, bool canUsePreviewInput)
    {
        _fencePreview.Draw(canvas, transform, canUsePreviewInput);
    }

    /// <summary>
    /// Clears the picked points before finishing; FinishWithoutOutput still persists the options
    /// with numbering unchanged.
    /// </summary>
    public void Cancel()
    {
        _fencePreview.ClearPoints();
        FinishWithoutOutput(StringTable.GenericCommandWasCanceled);
    }

    /// <summary>
    /// Rejects a closed fence, collects and de-duplicates crossing boundaries, warns on angle
    /// spread, thins boundaries along the fence direction, sorts them from the fence start and
    /// measures spacing. It then builds and commits the label entities and advances numbering. Each
    /// early exit goes through FinishWithoutOutput without changing the drawing or the numbering.
    /// </summary>
    private void GenerateLabelsAlongFence()
    {
        // A fence whose last point returns to its first, within Epsilon, is refused. This also
        // guarantees that the fence direction computed below has non-zero length.
        if (DistanceBetween(FencePoints[0], FencePoints[^1]) <= Epsilon)
        {
            FinishWithoutOutput(StringTable.LabelParcelNoFenceFeedbackClosed);
            return;
        }

        var candidates = GetBoundaryCandidates();
        var initialSegmentCount = candidates.Count;
        AppendLog($"{StringTable.LabelParcelNoComplexFenceFeedbackFoundBoundaries}{initialSegmentCount}{StringTable.LabelParcelNoComplexFenceFeedbackFoundBoundariesSuffix}");

        // Drops boundaries whose endpoints match an earlier one in either direction, such as a
        // line and a two-vertex polyline drawn over it.
        candidates = RemoveMidpointAndLengthDuplicateSegments(candidates);
        var dedupedDuplicateSegments = initialSegmentCount - candidates.Count;
        if (dedupedDuplicateSegments > 0)
        {
            _status.Record($"{StringTable.LabelParcelNoDeletedObjectsOverlapping}{dedupedDuplicateSegments}{StringTable.LabelParcelNoComplexFenceFeedbackDuplicatesSuffix}");
        }

        _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackBuildingEligible}{initialSegmentCount}");
        _status.Record($"{StringTable.LabelParcelNoFenceFeedbackSegments0}{candidates.Count}");
        _status.Record(StringTable.LabelParcelNoComplexFenceFeedbackSegmentListHeader);

        for (var index = 0; index < candidates.Count; index++)
        {
            var item = candidates[index];
            AppendLog($"{StringTable.LabelParcelNoComplexFenceFeedbackSegmentRemainingIndex}{index}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentRemainingHandle}{item.Source.Handle}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentRemainingFrom}{FormatPoint(item.Start)}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentRemainingTo}{FormatPoint(item.End)}{StringTable.ListSeparator()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentRemainingMid}{FormatPoint(item.Midpoint)}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentRemainingLength}{item.Length.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentRemainingAngle}{ToDegrees(item.AngleRadians).ToString()}");
            _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackSegmentIndex}{index + 1}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentStart}{item.Start.PreciseX.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentStartComma}{item.Start.PreciseY.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentStartClose}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentEnd}{item.End.PreciseX.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentStartComma}{item.End.PreciseY.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentLength}{item.Length.ToString()}{StringTable.TextSeparator}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentAngle}{ToDegrees(item.AngleRadians).ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentSemicolon}");
        }

        _status.Record(StringTable.LabelParcelNoComplexFenceFeedbackSegmentListFooter);

        // Reached when no line or polyline in the drawing crosses the fence.
        if (candidates.Count < 1)
        {
            FinishWithoutOutput(StringTable.LabelParcelNoFenceFeedbackNotEligible);
            return;
        }

        // Averages atan2 angles. Two boundaries drawn in opposite directions differ by about π, so
        // at least one of them strays more than 0.0873 rad from the mean and the warning fires.
        // The warning is advisory and processing continues.
        var averageAngle = candidates.Average(item => item.AngleRadians);

        if (!candidates.All(item => Math.Abs(item.AngleRadians - averageAngle) < 0.0873))
        {
            _status.Record(StringTable.LabelParcelNoComplexFenceFeedbackAngleWarning);
            AppendLog(StringTable.LabelParcelNoComplexFenceFeedbackAngleWarningLog);
        }

        // Unit vector from the first fence point to the last; despite its name it points along the
        // fence, and every projection below measures position along it. Example: fence
        // (0,0)→(10,0) gives (1,0).
        var normal = Normalize(Subtract(FencePoints[^1], FencePoints[0]), new PlanarVector(1, 0));
        var beforeCoplanarFilter = candidates.Count;
        candidates = FilterCoplanarSegments(candidates, normal);
        var removedOutOfLine = beforeCoplanarFilter - candidates.Count;
        if (removedOutOfLine > 0)
        {
            _status.Record($"{StringTable.LabelParcelNoDeletedObjectsOverlapping}{removedOutOfLine}{StringTable.LabelParcelNoComplexFenceFeedbackOutOfLineSuffix}");
            _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackRemainingAfterAlignment}{candidates.Count}");
        }

        if (candidates.Count < 1)
        {
            FinishWithoutOutput(StringTable.LabelParcelNoComplexFenceFeedbackNoneEligibleAlignment);
            return;
        }

        var anchorPoint = FencePoints[0];
        // Orders boundaries by how far their lower-projecting endpoint lies along the fence from
        // the fence start, so candidates[0] is the one nearest the start and numbering runs from
        // start to end.
        candidates = candidates.OrderBy(item => Math.Min(Dot(Subtract(item.Start, anchorPoint), normal), Dot(Subtract(item.End, anchorPoint), normal))).ToList();
        var averageLength = candidates.Average(item => item.Length);

        var consecutiveSegmentGap = new List<double>();
        for (var index = 0; index < candidates.Count - 1; index++)
        {
            // Only the along-fence projection counts, so sideways offset is ignored. Example:
            // midpoints (0,0) and (3,4) with direction (1,0) give a gap of 3.
            var gap = Math.Abs(Dot(Subtract(candidates[index + 1].Midpoint, candidates[index].Midpoint), normal));
            consecutiveSegmentGap.Add(gap);
            AppendLog($"{StringTable.LabelParcelNoComplexFenceFeedbackGapPrefix}{index}{StringTable.LabelParcelNoComplexFenceFeedbackGapSeparator}{index + 1}{StringTable.LabelParcelNoComplexFenceFeedbackGapValue}{gap.ToString()}");
        }

        // With one boundary there are no gaps, so its length stands in. The placement code reads
        // this value only when exactly one boundary remains.
        var estimatedAverageGap = consecutiveSegmentGap.Count > 0 ? consecutiveSegmentGap.Average() : averageLength;

        _status.Record(StringTable.LabelParcelNoComplexFenceFeedbackLayoutHeader);
        _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackFenceStart}{anchorPoint.PreciseX.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentStartComma}{anchorPoint.PreciseY.ToString()}{StringTable.CoordinateClose}");
        _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackFenceEnd}{FencePoints[^1].PreciseX.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentStartComma}{FencePoints[^1].PreciseY.ToString()}{StringTable.CoordinateClose}");
        _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackFirstMidpoint}{candidates[0].Midpoint.PreciseX.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentStartComma}{candidates[0].Midpoint.PreciseY.ToString()}{StringTable.CoordinateClose}");
        _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackLastMidpoint}{candidates[^1].Midpoint.PreciseX.ToString()}{StringTable.LabelParcelNoComplexFenceFeedbackSegmentStartComma}{candidates[^1].Midpoint.PreciseY.ToString()}{StringTable.CoordinateClose}");
        _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackAverageGap}{estimatedAverageGap.ToString()}");
        _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackAverageLength}{averageLength.ToString()}");

        // n boundaries bound n+1 spaces: before the first, between each pair and after the last.
        // Double-row puts two labels in each space. Example: 3 boundaries give 4 labels, or 8 in
        // double-row.
        var labelCount = _options.IsDoubleRow ? (candidates.Count + 1) * 2 : candidates.Count + 1;
        if (_options.IsDoubleRow)
        {
            _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackLabelCountPrefix}{candidates.Count + 1}{StringTable.LabelParcelNoComplexFenceFeedbackLabelCountSuffix}");
            _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackTotalLabelsPrefix}{labelCount}{StringTable.LabelParcelNoComplexFenceFeedbackDoubleRowModePrefix}{(_options.IsContinuesMode ? StringTable.LabelParcelNoComplexFenceFeedbackContinuousMode : StringTable.LabelParcelNoComplexFenceFeedbackAlternatingMode)}{StringTable.LabelParcelNoComplexFenceFeedbackDoubleRowModeSuffix}");
        }
        else
        {
            _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackLabelCountPrefix}{candidates.Count + 1}{StringTable.LabelParcelNoComplexFenceFeedbackLabelCountSuffix}");
            _status.Record($"{StringTable.LabelParcelNoComplexFenceFeedbackTotalLabelsPrefix}{labelCount}{StringTable.LabelParcelNoComplexFenceFeedbackSingleRowSuffix}");
        }

        var createdEntities = CreateLabelEntities(candidates, normal, estimatedAverageGap);

        // The undo checkpoint is taken once, before any label is added, and then all the labels
        // are added together.
        if (createdEntities.Count > 0)
        {
            _workspace.RecordUndoCheckpoint();

            foreach (var entity in createdEntities)
            {
                _workspace.AddEntityInternal(entity);
            }

            _workspace.Selection.ResetSelection(_workspace.Entities);
            _workspace.MarkDirty();
        }

        // Advances by the planned label count even when no entity was created.
        AdvanceLabelNumbering(labelCount);
        _persistOptions?.Invoke(_options);
        _status.Record($"{StringTable.LabelParcelNoComplexFenceCompleteLog}{labelCount}");
        _status.Record(StringTable.LabelParcelNoComplexFenceFeedbackComplete);
        _status.Record($"{labelCount}{StringTable.LabelParcelNoComplexFenceFeedbackCreatedSuffix}");
        _status.Record(StringTable.LabelParcelNoComplexFenceSeeLog + _logPath);
        _status.Record(StringTable.LabelParcelNoComplexFenceCommandComplete);

        IsComplete = true;
    }

    /// <summary>
    /// Turns the ordered boundaries into entities, numbering labels by entityOrder in creation
    /// order. Continuous double-row numbers the front row 0..n and then the back row n..0; for
    /// example, 2 boundaries number front positions 0,1,2 and back positions 2,1,0 as 3,4,5.
    /// Alternating mode gives the front and back labels at each position consecutive numbers.
    /// </summary>
    private List<ScEntity> CreateLabelEntities(IReadOnlyList<FenceSegment> segments, PlanarVector normal, double labelOffsetDistance)
    {
        var entities = new List<ScEntity>();
        var isDoubleRow = _options.IsDoubleRow;
        var isContinuesMode = _options.IsContinuesMode;
        var entityOrder = 0;

        if (isDoubleRow)
        {
            var frontPlacements = new List<ScPoint>();
            var backPlacements = new List<ScPoint>();
            CreateDoubleRowPositions(segments, normal, labelOffsetDistance, frontPlacements, backPlacements);

            // One position per space, n+1, matching the list sizes that CreateDoubleRowPositions
            // fills.
            var inLine = segments.Count + 1;
            if (isContinuesMode)
            {
                for (var index = 0; index < inLine; index++)
                {
                    entities.AddRange(CreateLabelEntities(GetGroupPlacement(segments, index, frontPlacements[index]), entityOrder++));
                }

                for (var index = inLine - 1; index >= 0; index--)
                {
                    entities.AddRange(CreateLabelEntities(GetGroupPlacement(segments, index, backPlacements[index]), entityOrder++));
                }
            }
            else
            {
                for (var index = 0; index < inLine; index++)
                {
                    entities.AddRange(CreateLabelEntities(GetGroupPlacement(segments, index, frontPlacements[index]), entityOrder++));
                    entities.AddRange(CreateLabelEntities(GetGroupPlacement(segments, index, backPlacements[index]), entityOrder++));
                }
            }

            return entities;
        }

        foreach (var placement in GenerateLabelPlacements(segments, normal, labelOffsetDistance))
        {
            entities.AddRange(CreateLabelEntities(placement, entityOrder++));
        }

        return entities;
    }

    /// <summary>
    /// Builds one parcel-number text and, when area is enabled and the trace succeeds, one area
    /// text. index selects the label number, and both texts share the corrected angle.
    /// </summary>
    private IReadOnlyList<ScEntity> CreateLabelEntities(FenceSegment placement, int index)
    {
        var labelText = GetLabelText(index);
        var angleRadians = NormalizePreferredLabelOrientation(placement.AngleRadians);
        GetTextPositions(placement, out var parcelNumberPosition, out var areaPosition);

        // The text height is clamped to at least 0.001 so a zero or negative option never reaches
        // the factory; the parcel layer is ensured right after the text is created.
        var parcelText = _labelFactory.CreateText(_workspace, parcelNumberPosition, _options.UpperCase ? labelText.ToUpperInvariant() : labelText, new LabelCreationOptions(StringTable.CadLabelParcelLayerName, MathF.Max(_options.ParcelTextHeight, 0.001f), StringTable.LabelParcelNoLabelPlacementOptionAutomaticDesc, TextAttachmentPoint.MiddleCenter, (float)ToDegrees(angleRadians), null));
        LabelFactory.EnsureLayer(_workspace, StringTable.CadLabelParcelLayerName, StringTable.CadLabelParcelLayerColor, false);

        AppendLog($"{StringTable.GenericPlotting}{index + 1}{StringTable.LabelParcelNoComplexFenceLabelLogIndex}{index}{StringTable.LabelParcelNoComplexFenceLabelLogParcel}{labelText}{StringTable.FieldSeparator}{StringTable.LabelParcelNoComplexFenceLabelLogSource}{placement.Source.Handle}{StringTable.LabelParcelNoComplexFenceLabelLogMid}{FormatPoint(placement.Midpoint)}{StringTable.LabelParcelNoComplexFenceLabelLogParcelPosition}{FormatPoint(parcelNumberPosition)}{StringTable.LabelParcelNoComplexFenceLabelLogAreaPosition}{FormatPoint(areaPosition)}{StringTable.ListSeparator()}{StringTable.LabelParcelNoComplexFenceLabelLogSegmentAngle}{ToDegrees(placement.AngleRadians).ToString()}{StringTable.LabelParcelNoComplexFenceLabelLogTextAngle}{ToDegrees(angleRadians).ToString()}");

        // Area is skipped without error when it is disabled or the trace fails; the parcel label
        // is still returned.
        if (!_options.ShowArea || !TryCreateAreaEntity(placement.Midpoint, areaPosition, angleRadians, out var areaEntity))
        {
            return [parcelText];
        }

        return [parcelText, areaEntity!];
    }

    /// <summary>
    /// Without area the number sits on the placement point. With area, the number and the area text
    /// go to either side of that point, each offset by three quarters of its own height.
    /// Perpendicular mode offsets along the boundary, otherwise across it. The axis is flipped to
    /// non-negative Y, so the number lands on the upper side unless the axis is horizontal.
    /// Example: horizontal boundary with height 2 puts the number at midpoint + (0, 1.5).
    /// </summary>
    private void GetTextPositions(FenceSegment placement, out ScPoint parcelNumberPosition, out ScPoint areaPosition)
    {
        if (!_options.ShowArea)
        {
            parcelNumberPosition = placement.Midpoint;
            areaPosition = placement.Midpoint;
            return;
        }

        // Unit direction of the boundary; the stored angle supplies the fallback for a degenerate
        // segment.
        var tangent = Normalize(Subtract(placement.End, placement.Start), new PlanarVector(Math.Cos(placement.AngleRadians), Math.Sin(placement.AngleRadians)));
        var parcelTextHeight = MathF.Max(_options.ParcelTextHeight, 0.001f) * 0.75d;
        var areaTextHeight = MathF.Max(_options.AreaTextHeight, 0.001f) * 0.75d;

        if (_options.IsPerpendicular)
        {
            if (tangent.Y < 0)
            {
                tangent = new PlanarVector(-tangent.X, -tangent.Y);
            }

            parcelNumberPosition = Offset(placement.Midpoint, tangent, parcelTextHeight);
            areaPosition = Offset(placement.Midpoint, tangent, -areaTextHeight);
            return;
        }

        // Left-hand perpendicular of the tangent; for example, a tangent of (1,0) gives (0,1).
        var offsetAxis = Normalize(new PlanarVector(-tangent.Y, tangent.X), new PlanarVector(0, 1));
        if (offsetAxis.Y < 0)
        {
            offsetAxis = new PlanarVector(-offsetAxis.X, -offsetAxis.Y);
        }

        parcelNumberPosition = Offset(placement.Midpoint, offsetAxis, parcelTextHeight);
        areaPosition = Offset(placement.Midpoint, offsetAxis, -areaTextHeight);
    }

    /// <summary>
    /// Probes the partition at the label's placement point, which has already been moved off the
    /// boundary, not at the boundary itself. A failed trace or an area at or below Epsilon yields
    /// no area text.
    /// </summary>
    private bool TryCreateAreaEntity(ScPoint probePoint, ScPoint textPosition, double angleRadians, out ScDText? areaEntity)
    {
        areaEntity = null;
        var trace = _partitionTracer.TracePartitionAt(_workspace, probePoint, false);
        if (!trace.Success || trace.Area <= Epsilon)
        {
            AppendLog(StringTable.LabelParcelNoComplexFenceNoAreaLogPrefix + FormatPoint(probePoint) + StringTable.LabelParcelNoComplexFenceNoAreaLogSuffix);
            return false;
        }

        LabelFactory.EnsureLayer(_workspace, StringTable.CadLabelAreaLayerName, StringTable.CadLabelAreaLayerColor, false);
        var areaText = FormatArea(trace.Area);
        areaEntity = _labelFactory.CreateText(_workspace, textPosition, areaText, new LabelCreationOptions(StringTable.CadLabelAreaLayerName, MathF.Max(_options.AreaTextHeight, 0.001f), StringTable.LabelParcelNoLabelPlacementOptionAutomaticDesc, TextAttachmentPoint.MiddleCenter, (float)ToDegrees(angleRadians), null));
        AppendLog($"{StringTable.LabelParcelNoComplexFenceAreaLogPrefix}{trace.Area.ToString()}{StringTable.LabelParcelNoComplexFenceAreaLogSuffix}{areaText}{StringTable.SentenceEnd()}");

        return true;
    }

    /// <summary>
    /// The prefix is joined directly, while TextSeparator comes before the suffix, and a null
    /// prefix or suffix counts as empty. The number uses the current culture, so 12.5 prints with a
    /// comma decimal under cultures that use one.
    /// </summary>
    private string FormatArea(double area)
    {
        var areaText = string.Empty;
        if (_options.UseAreaPrefix)
        {
            areaText += _options.AreaPrefix ?? string.Empty;
        }

        areaText += area.ToString(CultureInfo.CurrentCulture);

        if (_options.UseAreaSuffix)
        {
            areaText += StringTable.TextSeparator + (_options.AreaSuffix ?? string.Empty);
        }

        return areaText;
    }

    /// <summary>
    /// Numeric mode takes precedence over alphabetic. The step is Increment clamped to at least 1,
    /// so 0 or a negative value still advances by 1. Example in numeric mode: suffix 3, increment 2
    /// and index 4 give the base, the separator and 11. With neither mode set, an integer base
    /// advances as a whole; any other base gives every label the same text.
    /// </summary>
    private string GetLabelText(int index)
    {
        var baseParcelNumber = _options.ParcelNumber.Trim();
        var labelText = _options.Prefix + baseParcelNumber;

        if (_options.IsNumeric)
        {
            labelText += $"{StringTable.ParcelSuffixSeparator}{_options.NumericSuffix + (Math.Max(1, _options.Increment) * index)}";
        }
        else if (_options.IsAlphabetic)
        {
            var suffix = ParcelNoLabeler.AdvanceLabel(_options.AlphabeticSuffix, Math.Max(1, _options.Increment) * index);
            var hasEndingLetter = baseParcelNumber.Length > 0 && char.IsLetter(baseParcelNumber[^1]);
            // A base ending in a letter takes the letter suffix directly; otherwise the separator
            // is inserted first.
            labelText += hasEndingLetter ? suffix : StringTable.ParcelSuffixSeparator + suffix;
        }
        else if (int.TryParse(baseParcelNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var baseNumericValue))
        {
            // Replaces the text built above. Example: base 100, increment 1 and index 2 give the
            // prefix followed by 102.
            labelText = $"{_options.Prefix}{baseNumericValue + (Math.Max(1, _options.Increment) * index)}";
        }

        if (_options.ConcatenateSurvey && !string.IsNullOrWhiteSpace(_options.SurveyNumber))
        {
            labelText = labelText + StringTable.LabelParcelNoComplexFenceSurveySuffix + _options.SurveyNumber;
        }

        return labelText;
    }

    /// <summary>
    /// Moves the stored starting value past every label of this run with the same clamped step, so
    /// the next run continues the sequence. Example: numeric suffix 1, step 1 and 5 labels use
    /// 1..5, and the suffix becomes 6. A non-integer parcel number with neither mode set is left
    /// unchanged.
    /// </summary>
    private void AdvanceLabelNumbering(int labelCount)
    {
        var totalIncrement = Math.Max(1, _options.Increment) * labelCount;

        if (_options.IsNumeric)
        {
            _options.NumericSuffix += totalIncrement;
            return;
        }

        if (_options.IsAlphabetic)
        {
            _options.AlphabeticSuffix = ParcelNoLabeler.AdvanceLabel(_options.AlphabeticSuffix, totalIncrement);
            return;
        }

        if (int.TryParse(_options.ParcelNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parcelNumber))
        {
            _options.ParcelNumber = (parcelNumber + totalIncrement).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Scans every drawing entity; only lines and open polylines can qualify. In each when clause
    /// the shape test runs before the crossing test, and a polyline becomes a single segment from
    /// its first vertex to its last.
    /// </summary>
    private List<FenceSegment> GetBoundaryCandidates()
    {
        var candidates = new List<FenceSegment>();

        foreach (var entity in _workspace.Entities)
        {
            switch (entity)
            {
                case ScLine line
                    when TryCreateBoundaryCandidate(line.Start, line.End, line, out var lineSegment) && CrossesFence(line.Start, line.End):
                    candidates.Add(lineSegment!);
                    break;
                case ScPolyline polyline
                    when TryCreateBoundaryCandidate(polyline, out var segment) && IntersectsFence(polyline):
                    candidates.Add(segment!);
                    break;
            }
        }

        return candidates;
    }

    /// <summary>
    /// Rejects boundaries of length 1e-9 or less, since a zero-length boundary has no direction.
    /// </summary>
    private static bool TryCreateBoundaryCandidate(ScPoint start, ScPoint end, ScEntity source, out FenceSegment? candidate)
    {
        candidate = null;

        if (DistanceBetween(start, end) <= 1e-9)
        {
            return false;
        }

        candidate = new FenceSegment(start, end, source);
        return true;
    }

    /// <summary>
    /// Only open, arc-free, straight polylines qualify. Any bulge above Epsilon, or an interior
    /// vertex more than 0.01 off the chord from the start to the end, disqualifies it; otherwise
    /// the candidate spans the first vertex to the last.
    /// </summary>
    private static bool TryCreateBoundaryCandidate(ScPolyline polyline, out FenceSegment? candidate)
    {
        candidate = null;

        if (polyline.IsClosed || polyline.Vertices.Count < 2)
        {
            return false;
        }

        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (Math.Abs(polyline.GetBulge(index)) > Epsilon)
            {
                return false;
            }
        }

        if (polyline.Vertices.Count > 2 && !IsCollinearPolyline(polyline, 0.01))
        {
            return false;
        }

        var start = polyline.Vertices[0];
        var end = polyline.Vertices[^1];
        return TryCreateBoundaryCandidate(start, end, polyline, out candidate);
    }

    /// <summary>
    /// An interior vertex's distance from the chord is the cross product's magnitude divided by the
    /// chord length. Example: chord (0,0)–(10,0) and vertex (5,0.005) give a cross of 0.05 and a
    /// distance of 0.005, which is within 0.01, so it passes. A chord no longer than the tolerance
    /// is rejected outright.
    /// </summary>
    private static bool IsCollinearPolyline(ScPolyline polyline, double tolerance)
    {
        var start = polyline.Vertices[0];
        var end = polyline.Vertices[^1];
        var targetVector = Subtract(end, start);
        var targetLength = Math.Sqrt((targetVector.X * targetVector.X) + (targetVector.Y * targetVector.Y));
        if (targetLength <= tolerance)
        {
            return false;
        }

        for (var index = 1; index < polyline.Vertices.Count - 1; index++)
        {
            var vertexVector = Subtract(polyline.Vertices[index], start);
            var cross = Math.Abs((targetVector.X * vertexVector.Y) - (targetVector.Y * vertexVector.X));
            if (cross / targetLength > tolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True if the segment meets any fence leg; a fence of n points has n−1 legs.
    /// </summary>
    private bool CrossesFence(ScPoint start, ScPoint end)
    {
        for (var index = 0; index < FencePoints.Count - 1; index++)
        {
            if (SegmentsProperlyIntersect(FencePoints[index], FencePoints[index + 1], start, end))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests each straight segment the polyline reports; any segment that TryGetSegment cannot
    /// supply is skipped.
    /// </summary>
    private bool IntersectsFence(ScPolyline polyline)
    {
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (polyline.TryGetSegment(index, out var segmentStart, out var segmentEnd) && CrossesFence(segmentStart, segmentEnd))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps the first of any group whose endpoints match within Epsilon on each axis, in the same
    /// or reversed order. Each candidate is compared against every kept item.
    /// </summary>
    private static List<FenceSegment> RemoveMidpointAndLengthDuplicateSegments(IEnumerable<FenceSegment> candidates)
    {
        var deduped = new List<FenceSegment>();

        foreach (var candidate in candidates)
        {
            if (!deduped.Any(existing => (ArePointsClose(existing.Start, candidate.Start, Epsilon) && ArePointsClose(existing.End, candidate.End, Epsilon)) ||
                                         (ArePointsClose(existing.Start, candidate.End, Epsilon) && ArePointsClose(existing.End, candidate.Start, Epsilon))))
            {
                deduped.Add(candidate);
            }
        }

        return deduped;
    }

    /// <summary>
    /// Sorts by along-fence position, keeps the first, then keeps each later boundary only if its
    /// midpoint lies at least 0.5 units along the fence from the last kept one. It compares to the
    /// last kept, not the last seen, so midpoints at 0, 0.3 and 1.0 keep 0 and 1.0. Fewer than two
    /// candidates come back unchanged in a new list.
    /// </summary>
    private static List<FenceSegment> FilterCoplanarSegments(IReadOnlyList<FenceSegment> candidates, PlanarVector normal)
    {
        if (candidates.Count < 2)
        {
            return candidates.ToList();
        }

        var origin = candidates[0].Start;
        var ordered = candidates
            .OrderBy(item => Math.Min(Dot(Subtract(item.Start, origin), normal), Dot(Subtract(item.End, origin), normal)))
            .ToList();

        List<FenceSegment> coplanar = [ordered[0]];
        foreach (var item in ordered.Skip(1))
        {
            var previous = coplanar[^1];
            if (Math.Abs(Dot(Subtract(item.Midpoint, previous.Midpoint), normal)) >= 0.5)
            {
                coplanar.Add(item);
            }
        }

        return coplanar;
    }

    /// <summary>
    /// Copies each boundary with its midpoint moved to a label point, so each placement keeps that
    /// boundary's angle. Inner labels sit halfway between consecutive midpoints, and end labels
    /// mirror the neighbouring spacing outward. Example along (1,0): midpoints 0, 10 and 30 give
    /// labels at −5, 5, 20 and 40. With one boundary of length L, and L as labelOffsetDistance, the
    /// labels sit at −L/2 and +L/2.
    /// </summary>
    private static List<FenceSegment> GenerateLabelPlacements(IReadOnlyList<FenceSegment> candidates, PlanarVector normal, double labelOffsetDistance)
    {
        var placements = new List<FenceSegment>();

        var first = candidates[0];
        var firstMidpointDistance = labelOffsetDistance;
        var firstMidpointDirection = new PlanarVector(-normal.X, -normal.Y);

        if (candidates.Count > 1)
        {
            var second = candidates[1];
            firstMidpointDistance = DistanceBetween(first.Midpoint, second.Midpoint);
            firstMidpointDirection = Normalize(Subtract(first.Midpoint, second.Midpoint), firstMidpointDirection);
        }

        placements.Add(first.WithMidpoint(Offset(first.Midpoint, firstMidpointDirection, firstMidpointDistance * 0.5d)));

        for (var index = 0; index < candidates.Count - 1; index++)
        {
            var current = candidates[index];
            var next = candidates[index + 1];

            var midpointDirection = Normalize(Subtract(next.Midpoint, current.Midpoint), normal);
            var midpointDistance = DistanceBetween(current.Midpoint, next.Midpoint);
            placements.Add(current.WithMidpoint(Offset(current.Midpoint, midpointDirection, midpointDistance * 0.5d)));
        }

        var last = candidates[^1];
        var lastMidpointDistance = labelOffsetDistance;
        var lastMidpointDirection = normal;

        if (candidates.Count > 1)
        {
            var previous = candidates[^2];
            lastMidpointDistance = DistanceBetween(last.Midpoint, previous.Midpoint);
            lastMidpointDirection = Normalize(Subtract(last.Midpoint, previous.Midpoint), normal);
        }

        placements.Add(last.WithMidpoint(Offset(last.Midpoint, lastMidpointDirection, lastMidpointDistance * 0.5d)));

        return placements;
    }

    /// <summary>
    /// Fills each list with n+1 points. For an end space, the line runs between that boundary's
    /// back and front endpoints, both pushed outward by half the neighbour spacing. For an inner
    /// space, it runs between the midpoints of the two neighbours' back endpoints and of their
    /// front endpoints. The front list gets the point a quarter of the way along that line and the
    /// back list the point three quarters along.
    /// </summary>
    private static void CreateDoubleRowPositions(IReadOnlyList<FenceSegment> placements, PlanarVector normal, double labelOffsetDistance, List<ScPoint> frontPlacements, List<ScPoint> backPlacements)
    {
        var first = placements[0];
        var firstMidpointDistance = labelOffsetDistance;
        var firstMidpointDirection = new PlanarVector(-normal.X, -normal.Y);

        if (placements.Count > 1)
        {
            var second = placements[1];
            firstMidpointDistance = DistanceBetween(first.Midpoint, second.Midpoint);
            firstMidpointDirection = Normalize(Subtract(first.Midpoint, second.Midpoint), firstMidpointDirection);
        }

        // The first boundary is passed as both ends, so its own back and front endpoints, shifted
        // outward, bound the line.
        AppendDoubleRowPositions(first, first, firstMidpointDirection, firstMidpointDistance / 2d, normal, frontPlacements, backPlacements);

        for (var index = 0; index < placements.Count - 1; index++)
        {
            var current = placements[index];
            var next = placements[index + 1];
            var midpointStart = GetMidpoint(GetBackStartPoint(current, normal), GetBackStartPoint(next, normal));
            var midpointEnd = GetMidpoint(GetFrontStartPoint(current, normal), GetFrontStartPoint(next, normal));
            AppendDoubleRowPositions(midpointStart, midpointEnd, frontPlacements, backPlacements);
        }

        var last = placements[^1];
        var lastMidpointDistance = labelOffsetDistance;
        var lastMidpointDirection = normal;

        if (placements.Count > 1)
        {
            var previous = placements[^2];
            lastMidpointDistance = DistanceBetween(last.Midpoint, previous.Midpoint);
            lastMidpointDirection = Normalize(Subtract(last.Midpoint, previous.Midpoint), normal);
        }

        AppendDoubleRowPositions(last, last, lastMidpointDirection, lastMidpointDistance / 2d, normal, frontPlacements, backPlacements);
    }

    private static void AppendDoubleRowPositions(FenceSegment midpointStart, FenceSegment midpointEnd, PlanarVector midpointDirection, double midpointDistance, PlanarVector normal, List<ScPoint> frontPlacements, List<ScPoint> backPlacements)
    {
        var start = Offset(GetBackStartPoint(midpointStart, normal), midpointDirection, midpointDistance);
        var end = Offset(GetFrontStartPoint(midpointEnd, normal), midpointDirection, midpointDistance);
        AppendDoubleRowPositions(start, end, frontPlacements, backPlacements);
    }

    /// <summary>
    /// direction is not normalized, so 0.25 and 0.75 are fractions of the line. Example: start
    /// (0,0) and end (0,8) give (0,2) for the front list and (0,6) for the back list.
    /// </summary>
    private static void AppendDoubleRowPositions(ScPoint start, ScPoint end, List<ScPoint> frontPlacements, List<ScPoint> backPlacements)
    {
        var direction = Subtract(end, start);
        frontPlacements.Add(Offset(start, direction, 0.25d));
        backPlacements.Add(Offset(start, direction, 0.75d));
    }

    /// <summary>
    /// Picks the boundary whose angle and source a double-row label borrows. Positions 0 and 1 both
    /// use the first boundary, position i uses boundary i−1, and position Count uses the last.
    /// Example with 3 boundaries: positions 0..3 map to boundaries 0, 0, 1 and 2.
    /// </summary>
    private static FenceSegment GetGroupPlacement(IReadOnlyList<FenceSegment> placements, int index, ScPoint midpoint)
    {
        var leftMost = placements[0];
        var rightMost = placements[^1];
        return (index == 0 ? leftMost : index == placements.Count ? rightMost : placements[index - 1]).WithMidpoint(midpoint);
    }

    /// <summary>
    /// Subtracts 90° in perpendicular mode, then tests the angle reduced to [0, 2π). An angle
    /// strictly between 90° and 270° is turned by π so the text is not drawn upside down. The
    /// returned angle is not reduced; a boundary at 180°, for example, becomes 2π.
    /// </summary>
    private double NormalizePreferredLabelOrientation(double angleRadians)
    {
        var angle = UsePerpendicularToLine() ? angleRadians - (Math.PI / 2d) : angleRadians;
        var normalized = angle % (Math.PI * 2d);
        if (normalized < 0d)
        {
            normalized += Math.PI * 2d;
        }

        if (normalized > Math.PI / 2d && normalized < Math.PI * 1.5d)
        {
            angle += Math.PI;
        }

        return angle;
    }

    private bool UsePerpendicularToLine()
    {
        return _options.IsPerpendicular;
    }

    /// <summary>
    /// Common exit when no labels are made: it logs and shows the reason, marks the command
    /// complete and persists the options without advancing numbering.
    /// </summary>
    private void FinishWithoutOutput(string reason)
    {
        AppendLog(StringTable.LabelParcelNoComplexFenceOutcomePrefix + reason);
        _status.Record(reason);
        _status.Record(StringTable.GenericSeeLog + _logPath);

        IsComplete = true;
        _persistOptions?.Invoke(_options);
    }

    /// <summary>
    /// Recreates the folder and reopens the file on every call, prefixing each entry with a local
    /// timestamp.
    /// </summary>
    private void AppendLog(string text)
    {
        try
        {
            var folderPath = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            File.AppendAllText(_logPath, $"{DateTime.Now.ToString()}{StringTable.TextSeparator}{text}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never interrupt drawing creation.
        }
    }

    /// <summary>
    /// The ticks in the file name give each command instance its own file under the local
    /// application data folder.
    /// </summary>
    private static string BuildLogPath()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LogFolderName);
        return Path.Combine(folder, $"{StringTable.LogFilePrefix}{DateTime.Now.Ticks}{StringTable.LogFileExtension}");
    }

    /// <summary>
    /// An orientation test that also counts touching. It returns true if any endpoint is collinear,
    /// within Epsilon, with the other segment and inside its bounding box, so a boundary ending
    /// exactly on the fence qualifies. Otherwise each segment's endpoints must lie on opposite
    /// sides of the other. Example: fence (0,0)–(10,0) and line (5,−1)–(5,1) give d1 −10, d2 10, d3
    /// 10 and d4 −10, so the result is true.
    /// </summary>
    private static bool SegmentsProperlyIntersect(
        ScPoint p1,
        ScPoint p2,
        ScPoint p3,
        ScPoint p4)
    {
        var d1 = Cross(p1, p2, p3);
        var d2 = Cross(p1, p2, p4);
        var d3 = Cross(p3, p4, p1);
        var d4 = Cross(p3, p4, p2);

        if (Math.Abs(d1) <= Epsilon && OnSegment(p1, p3, p2))
        {
            return true;
        }

        if (Math.Abs(d2) <= Epsilon && OnSegment(p1, p4, p2))
        {
            return true;
        }

        if (Math.Abs(d3) <= Epsilon && OnSegment(p3, p1, p4))
        {
            return true;
        }

        if (Math.Abs(d4) <= Epsilon && OnSegment(p3, p2, p4))
        {
            return true;
        }

        return (d1 > 0) != (d2 > 0) &&
               (d3 > 0) != (d4 > 0);
    }

    /// <summary>
    /// The z component of (second − origin) × (last − origin); it is positive when last lies to the
    /// left of the ray from origin through second.
    /// </summary>
    private static double Cross(ScPoint origin, ScPoint second, ScPoint last)
    {
        return ((second.PreciseX - origin.PreciseX) * (last.PreciseY - origin.PreciseY)) - ((second.PreciseY - origin.PreciseY) * (last.PreciseX - origin.PreciseX));
    }

    /// <summary>
    /// A bounding-box test padded by Epsilon; it means "on the segment" only because callers check
    /// collinearity first.
    /// </summary>
    private static bool OnSegment(ScPoint start, ScPoint point, ScPoint end)
    {
        return point.PreciseX <= Math.Max(start.PreciseX, end.PreciseX) + Epsilon &&
               point.PreciseX + Epsilon >= Math.Min(start.PreciseX, end.PreciseX) &&
               point.PreciseY <= Math.Max(start.PreciseY, end.PreciseY) + Epsilon &&
               point.PreciseY + Epsilon >= Math.Min(start.PreciseY, end.PreciseY);
    }

    /// <summary>
    /// The comparison is made per axis, so the tolerance region is a square, not a circle.
    /// </summary>
    private static bool ArePointsClose(ScPoint first, ScPoint second, double tolerance)
        => Math.Abs(first.PreciseX - second.PreciseX) <= tolerance && Math.Abs(first.PreciseY - second.PreciseY) <= tolerance;

    private readonly record struct PlanarVector(double X, double Y);

    private static PlanarVector Subtract(ScPoint a, ScPoint b) => new(a.PreciseX - b.PreciseX, a.PreciseY - b.PreciseY);

    private static double Dot(PlanarVector a, PlanarVector b) => (a.X * b.X) + (a.Y * b.Y);

    /// <summary>
    /// Returns the unit vector, otherwise the unit fallback, otherwise (1,0) when both are shorter
    /// than 1e-9.
    /// </summary>
    private static PlanarVector Normalize(PlanarVector vector, PlanarVector fallback)
    {
        var length = Math.Sqrt((vector.X * vector.X) + (vector.Y * vector.Y));
        if (length > 1e-9) return new PlanarVector(vector.X / length, vector.Y / length);

        var length2 = Math.Sqrt((fallback.X * fallback.X) + (fallback.Y * fallback.Y));
        return length2 > 1e-9 ? new PlanarVector(fallback.X / length2, fallback.Y / length2) : new PlanarVector(1, 0);
    }

    /// <summary>
    /// direction is scaled as given, not normalized here, and the result's Z is set to 0.
    /// </summary>
    private static ScPoint Offset(ScPoint point, PlanarVector direction, double distance)
    {
        return new ScPoint(point.PreciseX + (direction.X * distance), point.PreciseY + (direction.Y * distance), 0d);
    }

    private static ScPoint GetMidpoint(ScPoint start, ScPoint end)
    {
        return new ScPoint((start.PreciseX + end.PreciseX) / 2d, (start.PreciseY + end.PreciseY) / 2d, 0d);
    }

    private static double DistanceBetween(ScPoint start, ScPoint end) => ScPoint.PreciseDistance(start, end);

    /// <summary>
    /// Midpoint, Length and AngleRadians are computed from Start and End at construction.
    /// WithMidpoint replaces only Midpoint, so a label placement keeps its boundary's length and
    /// angle.
    /// </summary>
    private sealed record FenceSegment(
        ScPoint Start,
        ScPoint End,
        ScEntity Source,
        int SegmentIndex = -1)
    {
        public ScPoint Midpoint { get; init; } = GetMidpoint(Start, End);

        public double Length { get; init; } = DistanceBetween(Start, End);

        public double AngleRadians { get; init; } = Math.Atan2(End.PreciseY - Start.PreciseY, End.PreciseX - Start.PreciseX);

        public FenceSegment WithMidpoint(ScPoint midpoint)
        {
            return this with { Midpoint = midpoint };
        }
    }

    /// <summary>
    /// Returns the endpoint lying further along the fence direction. On a tie it returns Start
    /// while GetBackStartPoint returns End, so the two points stay distinct for a boundary lying
    /// exactly across the fence.
    /// </summary>
    private static ScPoint GetFrontStartPoint(FenceSegment candidate, PlanarVector normal)
    {
        var projectedStart = Dot(Subtract(candidate.Start, candidate.Midpoint), normal);
        var projectedEnd = Dot(Subtract(candidate.End, candidate.Midpoint), normal);

        return projectedStart < projectedEnd ? candidate.End : candidate.Start;
    }

    /// <summary>
    /// Mirror of GetFrontStartPoint: returns the endpoint lying less far along the fence direction.
    /// </summary>
    private static ScPoint GetBackStartPoint(FenceSegment candidate, PlanarVector normal)
    {
        var projectedStart = Dot(Subtract(candidate.Start, candidate.Midpoint), normal);
        var projectedEnd = Dot(Subtract(candidate.End, candidate.Midpoint), normal);

        return projectedStart < projectedEnd ? candidate.Start : candidate.End;
    }

    private static double ToDegrees(double radians)
    {
        return radians * 180d / Math.PI;
    }

    private static string FormatPoint(ScPoint point)
    {
        return $"{StringTable.PointOpen}{point.PreciseX.ToString()}{StringTable.ListSeparator()}{point.PreciseY.ToString()}{StringTable.PointClose}";
    }
}
