/*
 * Runs an interactive offset operation as a four-state machine. A distance is set first, by typing
 * a positive number, by pressing enter to reuse the last distance, or by clicking two points.
 * After that the user repeatedly picks an entity and clicks a side point, and a displaced copy is
 * added to the drawing with undo. Text and point input both branch on the current state, and every
 * prompt or error goes to the command history. The last distance is kept in a static field, so
 * later offset commands in the process offer it as their default. The command completes only on
 * Cancel or on an empty or exit entry while picking entities.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed class OffsetCommand : ICadCommand, IObjectPickCommand
{
    private const float DefaultDistanceMeters = 1f;
    /// <summary>
    /// Static, so it is shared across every OffsetCommand instance. It stays null until the first
    /// distance is set, and until then DefaultDistanceMeters is offered.
    /// </summary>
    private static float? rememberedDistanceMeters;
    private readonly CadDrawing drawing;
    private readonly CommandHistory commandHistory;
    private OffsetMode state = OffsetMode.Idle;
    /// <summary>
    /// Stays null until SetDistance runs. The side-pick branch of HandlePointInput does nothing
    /// while it is null.
    /// </summary>
    private float? distanceMeters;
    /// <summary>
    /// Holds the first and the current point of a two-click distance measurement. SetDistance and
    /// Cancel clear both.
    /// </summary>
    private ScPoint? firstDirectionPoint;
    private ScPoint? directionPreviewPoint;
    private ScEntity? pickedEntity;
    private bool isComplete;

    public OffsetCommand(CadDrawing pickWindowProvider, CommandHistory host)
    {
        this.drawing = pickWindowProvider;
        this.commandHistory = host;
    }

    public string Name                              => StringTable.OffsetCommandName();
    public CadToolKind Tool                     => CadToolKind.Basic;
    public bool IsComplete
    {
        get => isComplete;
        private set => isComplete = value;
    }
    /// <summary>
    /// True only after a distance is set and before an entity is hit. It is false during side
    /// picking.
    /// </summary>
    public bool IsPickingObject => state == OffsetMode.EntityPicking;

    /// <summary>
    /// Only writes prompts, and the state stays Idle, so the next text or point input decides how
    /// the distance is given.
    /// </summary>
    public void Start()
    {
        commandHistory.Record(StringTable.OffsetCommandAskDistanceTitle());
        commandHistory.Record(StringTable.OffsetCommandAskDistanceHint());
        AskDistance();
    }

    /// <summary>
    /// Cases are tried in order, and each is gated on the current state. The method always returns
    /// true. Input that matches no case only logs an error and leaves the state unchanged.
    /// </summary>
    public bool HandleTextInput(string input)
    {
        var cleaned = input.Trim();
        // An empty entry accepts the default that AskDistance showed: the remembered value, or 1
        // if none exists.
        if (state == OffsetMode.Idle && string.IsNullOrWhiteSpace(cleaned))
        {
            SetDistance(rememberedDistanceMeters ?? DefaultDistanceMeters);
            return true;
        }

        // Parsing uses the current culture. Only values above zero are accepted, so "0" or "-2"
        // fall through to the invalid-distance message.
        if (state == OffsetMode.Idle &&
            float.TryParse(cleaned, out var parsed) &&
            parsed > 0f)
        {
            SetDistance(parsed);
            return true;
        }

        // These keywords are recognised but not implemented. The prompt is repeated and the state
        // stays Idle.
        if (state == OffsetMode.Idle &&
            IsDistanceOptionInput(cleaned))
        {
            commandHistory.Record(StringTable.OffsetCommandDistanceOptionUnsupported());
            AskDistance();
            return true;
        }

        // This is one of only two places that end the command.
        if (state == OffsetMode.EntityPicking &&
            (string.IsNullOrWhiteSpace(cleaned) || IsExitInput(cleaned)))
        {
            IsComplete = true;
            return true;
        }

        if (state == OffsetMode.EntityPicking &&
            IsUndoInput(cleaned))
        {
            commandHistory.Record(StringTable.OffsetCommandUndoUnsupported());
            AskPickEntity();
            return true;
        }

        // Here an empty or exit entry abandons only the current entity and returns to entity
        // picking. It does not end the command.
        if (state == OffsetMode.SidePicking &&
            (string.IsNullOrWhiteSpace(cleaned) || IsExitInput(cleaned)))
        {
            BackToPickEntity();
            return true;
        }

        if (state == OffsetMode.SidePicking && IsMultipleInput(cleaned))
        {
            commandHistory.Record(StringTable.OffsetCommandMultipleUnsupported());
            AskDirection();
            return true;
        }

        if (state == OffsetMode.SidePicking && IsUndoInput(cleaned))
        {
            commandHistory.Record(StringTable.OffsetCommandUndoUnsupported());
            AskDirection();
            return true;
        }

        // Reached when nothing above matched. The message depends on whether a distance is still
        // expected.
        commandHistory.Record(state == OffsetMode.Idle
            ? StringTable.OffsetCommandInvalidDistance()
            : StringTable.OffsetCommandInvalidInput());
        return true;
    }

    public void HandlePointInput(ScPoint point)
    {
        // Clicking instead of typing starts a two-point measurement of the distance.
        if (state == OffsetMode.Idle)
        {
            firstDirectionPoint = point;
            directionPreviewPoint = point;
            state = OffsetMode.FirstPointPicked;
            commandHistory.Record(StringTable.OffsetCommandSecondPointHint());
            return;
        }

        if (state == OffsetMode.FirstPointPicked)
        {
            // Guard: if the first point is missing, measuring restarts from Idle.
            if (firstDirectionPoint is not { } first)
            {
                state = OffsetMode.Idle;
                AskDistance();
                return;
            }

            var distance = ScPoint.Distance(first, point);
            // Nearly coincident points are rejected, but the first point is kept, so only the
            // second needs re-picking. For example, (0,0) to (0.005,0) is rejected, while (0,0) to
            // (3,4) sets a distance of 5.
            if (distance <= 0.01f)
            {
                commandHistory.Record(StringTable.OffsetCommandDistanceTooSmall());
                directionPreviewPoint = first;
                commandHistory.Record(StringTable.OffsetCommandSecondPointHint());
                return;
            }

            SetDistance(distance);
            return;
        }

        if (state == OffsetMode.EntityPicking)
        {
            // A null hit means nothing was found at the point. The command stays in entity
            // picking.
            pickedEntity = drawing.HitTestEntity(point);
            if (pickedEntity == null)
            {
                commandHistory.Record(StringTable.OffsetCommandNoEntity());
                AskPickEntity();
                return;
            }

            state = OffsetMode.SidePicking;
            AskDirection();
            return;
        }

        // A point is used as the side only when both an entity and a distance exist. Otherwise it
        // is ignored.
        if (state == OffsetMode.SidePicking &&
            pickedEntity != null &&
            distanceMeters != null)
        {
            if (pickedEntity is ScLine line)
            {
                drawing.AddEntityWithUndo(PolylineOffset.OffsetLine(line, distanceMeters.Value, point));
                commandHistory.Record(StringTable.OffsetCommandApplied());
            }
            else if (pickedEntity is ScPolyline poly)
            {
                // A null result is treated as a failed offset for this polyline.
                var result = PolylineOffset.OffsetPolyline(poly, distanceMeters.Value, point);
                if (result == null)
                {
                    commandHistory.Record(StringTable.OffsetCommandNoPolyline());
                    BackToPickEntity();
                    return;
                }
                drawing.AddEntityWithUndo(result);
                commandHistory.Record(StringTable.OffsetCommandAppliedPolyline());
            }
            else if (pickedEntity is ScCircle circle)
            {
                // The side is chosen by comparing the click's distance from the centre with the
                // radius, and a click exactly on the circle counts as outside. With radius 5 and
                // distance 1, a click 7 away gives 6 and a click 3 away gives 4. With distance 5,
                // an inside click gives 0, which is rejected.
                var newRadius = ScPoint.Distance(point, circle.Center) >= circle.Radius
                    ? circle.Radius + distanceMeters.Value
                    : circle.Radius - distanceMeters.Value;
                if (newRadius <= 0.01f)
                {
                    commandHistory.Record(StringTable.OffsetCommandRadiusTooSmall());
                    BackToPickEntity();
                    return;
                }
                // The copy keeps the source's layer, colour, line type and weight. Line type scale
                // is copied separately after construction.
                var res = new ScCircle(circle.Center, newRadius, circle.LayerName, circle.ColorName, circle.LineTypeName, circle.LineWeight);
                res.SetLineTypeScale(circle.LineTypeScale);
                drawing.AddEntityWithUndo(res);
                commandHistory.Record(StringTable.OffsetCommandAppliedCircle());
            }
            else if (pickedEntity is ScArc arc)
            {
                // Same inside/outside rule as the circle. Start and sweep angles are copied
                // unchanged, so the result is a concentric arc over the same angles.
                var newRadius = ScPoint.Distance(point, arc.Center) >= arc.Radius
                    ? arc.Radius + distanceMeters.Value
                    : arc.Radius - distanceMeters.Value;
                if (newRadius <= 0.01f)
                {
                    commandHistory.Record(StringTable.OffsetCommandRadiusTooSmall());
                    BackToPickEntity();
                    return;
                }
                var res = new ScArc(arc.Center, newRadius, arc.StartAngleDegrees, arc.SweepAngleDegrees, arc.LayerName, arc.ColorName, arc.LineTypeName, arc.LineWeight);
                ((ScEntity)res).SetLineTypeScale(arc.LineTypeScale);
                drawing.AddEntityWithUndo(res);
                commandHistory.Record(StringTable.OffsetCommandAppliedArc());
            }
            else
            {
                // Other entity types add nothing, but still fall through to BackToPickEntity.
                commandHistory.Record(StringTable.OffsetCommandUnsupportedEntity());
            }

            // Every attempt returns to entity picking, so several offsets can be made with the
            // same distance.
            BackToPickEntity();
        }
    }

    /// <summary>
    /// The cursor is tracked only during a measurement, to drive the rubber-band line.
    /// </summary>
    public void HandlePointMove(ScPoint point)
    {
        if (state == OffsetMode.FirstPointPicked)
            directionPreviewPoint = point;
    }

    public void Draw(SKCanvas canvas, ViewTransform camera, bool worldThemeActive)
    {
        if (state == OffsetMode.FirstPointPicked)
        {
            if (firstDirectionPoint is { } aFirstDirectionPoint && directionPreviewPoint is { } aDirectionPreviewPoint)
                EntityDrawing.DrawDashedLine(canvas, camera, aFirstDirectionPoint, aDirectionPreviewPoint, worldThemeActive);
        }

        // The highlight is skipped when the picked entity is not currently visible in the drawing.
        if (state == OffsetMode.SidePicking && pickedEntity != null && drawing.IsEntityVisible(pickedEntity))
            EntityDrawing.DrawHighlight(canvas, camera, pickedEntity, worldThemeActive);
    }

    /// <summary>
    /// Leaves rememberedDistanceMeters as it is, so a cancelled command still passes its last
    /// distance to the next one.
    /// </summary>
    public void Cancel()
    {
        firstDirectionPoint = null;
        directionPreviewPoint = null;
        IsComplete = true;
    }

    private void AskDistance()
    {
        var defaultValue = rememberedDistanceMeters ?? DefaultDistanceMeters;
        commandHistory.Record($"{StringTable.OffsetCommandDefaultDistancePrefix()}{FormatDistance(defaultValue)}{StringTable.OffsetCommandDefaultDistanceSuffix()}");
    }

    /// <summary>
    /// Common end point of the three ways a distance is given. It stores the value per instance and
    /// in the static field, clears the measurement points and moves to entity picking.
    /// </summary>
    private void SetDistance(float value)
    {
        distanceMeters = value;
        rememberedDistanceMeters = value;
        firstDirectionPoint = null;
        directionPreviewPoint = null;
        state = OffsetMode.EntityPicking;
        commandHistory.Record($"{StringTable.OffsetCommandAppliedDistancePrefix()}{FormatDistance(value)}");
        AskPickEntity();
    }

    /// <summary>
    /// Drops the picked entity so Draw stops highlighting it, then prompts again.
    /// </summary>
    private void BackToPickEntity()
    {
        pickedEntity = null;
        state = OffsetMode.EntityPicking;
        AskPickEntity();
    }

    private void AskPickEntity()
    {
        commandHistory.Record(StringTable.OffsetCommandSelectObjectHint());
    }

    private void AskDirection()
    {
        commandHistory.Record(StringTable.OffsetCommandDirectionOnSideHint());
    }

    /// <summary>
    /// Builds a new formatter on each call, so the text follows the drawing's current units.
    /// </summary>
    private string FormatDistance(float value)
    {
        return new LengthFormatter(drawing.DrawingUnits).FormatLength(value);
    }

    private static bool IsDistanceOptionInput(string input)
    {
        // The input is uppercased with the invariant culture and then compared exactly with each
        // table entry. The three helpers below work the same way.
        var upper = input.ToUpperInvariant();
        return upper == StringTable.ThroughKeywordShort() ||
               upper == StringTable.ThroughKeyword() ||
               upper == StringTable.ExitKeywordShort() ||
               upper == StringTable.EraseKeyword() ||
               upper == StringTable.LayerKeywordShort() ||
               upper == StringTable.LayerKeyword();
    }

    private static bool IsExitInput(string input)
    {
        var upper = input.ToUpperInvariant();
        return upper == StringTable.ExitKeywordShort() || upper == StringTable.ExitKeyword();
    }

    private static bool IsUndoInput(string input)
    {
        var upper = input.ToUpperInvariant();
        return upper == StringTable.UndoKeywordShort() || upper == StringTable.UndoKeyword();
    }

    private static bool IsMultipleInput(string input)
    {
        var upper = input.ToUpperInvariant();
        return upper == StringTable.MultipleKeywordShort() || upper == StringTable.MultipleKeyword();
    }

    /// <summary>
    /// Idle and FirstPointPicked cover obtaining the distance. EntityPicking and SidePicking then
    /// repeat for each offset made.
    /// </summary>
    private enum OffsetMode
    {
        Idle,
        FirstPointPicked,
        EntityPicking,
        SidePicking
    }
}
