/*
 * Rotates a picked text or MText to follow a picked line or polyline segment, using two clicks.
 * The private step field routes each point. The first click must hit eligible text, which is
 * stored and selected. The second click must hit a line or polyline allowed by the options, and
 * one segment is taken from it. ApplyAlignment then records an undo checkpoint, computes and
 * normalises the segment angle, can flip it and can move the insertion point onto the segment. A
 * failed pick only prints prompts and keeps the current step.
 */
using System;
using CadImport;
using Collections;
using Geometry;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;

namespace GalriNor.App.CAD.Commands;

public sealed class AlignTextToSegmentCommand : ICadCommand, IObjectPickCommand
{
    private enum SegmentPickState
    {
        AwaitingText,
        AwaitingSegment
    }

    private readonly CadDrawing _session;
    private readonly CommandHistory _context;
    private readonly AlignTextToSegmentOptions _options;
    private ScText? _text;
    private SegmentPickState _step = SegmentPickState.AwaitingText;

    public AlignTextToSegmentCommand(CadDrawing session, CommandHistory context)
        : this(session, context, new AlignTextToSegmentOptions(true, true, true, true, true, false, true))
    {
    }

    public AlignTextToSegmentCommand(CadDrawing session, CommandHistory context, AlignTextToSegmentOptions options)
    {
        _session = session;
        _context = context;
        _options = options;
    }

    public string Name => "Align Text to Segment";
    public CadToolKind Tool => CadToolKind.Remove;
    public bool IsComplete { get; private set; }
    public CadToolMode InputMode => CadToolMode.Select;
    public bool IsPickingObject => !IsComplete;

    public void Start()
    {
        // If either filter pair is turned fully off, no pick could succeed, so the command ends at
        // once.
        if (!ValidateOptions())
        {
            IsComplete = true;
            return;
        }

        _context.Record("Pick text/MText.");
        _context.Record("Input is pointer/object-pick based.");
    }

    public bool HandleTextInput(string text)
    {
        // Blank input cancels. Any other text is declined with false, and the command stays in its
        // current step.
        if (string.IsNullOrWhiteSpace(text))
        {
            _context.Record("Cancelled.");
            IsComplete = true;
            return true;
        }

        return false;
    }

    public void HandlePointInput(ScPoint point)
    {
        if (_step == SegmentPickState.AwaitingText)
        {
            PickText(point);
        }
        else
        {
            PickSegment(point);
        }
    }

    public void HandlePointMove(ScPoint point)
    {
    }

    public void Draw(SKCanvas canvas, ViewTransform renderer, bool editedDrawingMode)
    {
    }

    public void Cancel()
    {
        // Clearing the selection removes the highlight that PickText put on the chosen text.
        _session.Selection.DeselectAll(_session.Entities);
        IsComplete = true;
    }

    private bool ValidateOptions()
    {
        if (!_options.IncludeText && !_options.IncludeMText)
        {
            _context.Record("Select MText and Text filters.");
            return false;
        }

        if (!_options.IncludeLines && !_options.IncludePolylines)
        {
            _context.Record("Select LINE and Polyline filters.");
            return false;
        }

        return true;
    }

    private void PickText(ScPoint point)
    {
        // Text is eligible only if its kind, MText or plain text, is enabled in the options.
        if (_session.HitTestEntity(point) is not ScText text || !EligibleText(text))
        {
            _context.Record("No text found.");
            _context.Record("Input is pointer/object-pick based.");
            return;
        }

        _text = text;
        _step = SegmentPickState.AwaitingSegment;
        // Selecting the text shows which entity will be rotated while the segment is awaited.
        _session.Selection.SetSelection(_session.Entities, text);
        _context.Record("Text selected. Pick a line or polyline segment.");
    }

    private void PickSegment(ScPoint point)
    {
        var entity = _session.HitTestEntity(point);
        // A line counts as a single segment with index 0. For a polyline, the segment nearest the
        // click is used. A kind whose option is off, or any other entity, gives null.
        var segment = entity switch
        {
            ScLine line when _options.IncludeLines => new SegmentHit(line, 0, line.Start, line.End),
            ScPolyline polyline when _options.IncludePolylines => NearestPolylineSegment(polyline, point),
            _ => null
        };

        if (segment is null)
        {
            _context.Record("No supported segment found.");
            _context.Record("Text selected. Pick a line or polyline segment.");
            return;
        }

        ApplyAlignment(segment);
    }

    private bool EligibleText(ScText text)
    {
        return text is ScMText ? _options.IncludeMText : _options.IncludeText;
    }

    private void ApplyAlignment(SegmentHit segment)
    {
        // _text is only set by PickText, so this reports and ends instead of aligning nothing.
        if (_text is null)
        {
            _context.Record("Selected text is no longer available.");
            IsComplete = true;
            return;
        }

        // The checkpoint is taken before any change, so one undo covers both the rotation and the
        // insertion point.
        _session.RecordUndoCheckpoint();
        var rotation = SegmentAngleDegrees(segment.Start, segment.End);
        // Example: a segment from (10,0) to (0,0) gives 180 degrees. Readable rotation turns this
        // into 0 so the text is not upside down, while plain normalisation keeps 180.
        rotation = _options.UseReadableRotation ? ReadableRotation(rotation) : NormalizeAngle(rotation);
        if (_options.FlipRotation180)
        {
            rotation = NormalizeAngle(rotation + 180);
        }

        if (!_options.PreserveInsertionPoint)
        {
            // The insertion point is replaced by its closest point on the segment, clamped to the
            // segment's ends.
            _text.SetInsertionPoint(ProjectPointToSegment(_text.InsertionPoint, segment.Start, segment.End));
        }

        _text.SetRotationDegrees((float)rotation);
        _session.Selection.DeselectAll(_session.Entities);
        _session.MarkDirty();
        // The angle is printed with three decimals in the current culture, for example "Rotation:
        // 45.000."
        _context.Record("Aligned text." + " " + string.Format("Rotation: {0}.", rotation.ToString("0.000", System.Globalization.CultureInfo.CurrentCulture)));
        IsComplete = true;
    }

    private static SegmentHit? NearestPolylineSegment(ScPolyline polyline, ScPoint picked)
    {
        SegmentHit? best = null;
        var bestDistance = double.PositiveInfinity;
        // Segments that TryGetSegment cannot supply are skipped. Only a strictly smaller distance
        // replaces the best, so ties keep the lowest index. With no usable segment the result is
        // null.
        for (var i = 0; i < polyline.SegmentCount; i++)
        {
            if (!polyline.TryGetSegment(i, out var start, out var end))
            {
                continue;
            }

            var distance = DistanceToSegment(picked, start, end);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = new SegmentHit(polyline, i, start, end);
            }
        }

        return best;
    }

    private static double SegmentAngleDegrees(ScPoint start, ScPoint end)
    {
        // Atan2 gives the direction from start to end in the range -180..180 degrees. For example,
        // (0,0) to (1,1) gives 45.
        return Math.Atan2(end.PreciseY - start.PreciseY, end.PreciseX - start.PreciseX) * 180.0 / Math.PI;
    }

    private static double ReadableRotation(double angleDegrees)
    {
        // Angles that point left are turned by 180 so the text reads left to right. For example,
        // 135 becomes 315 and -135 becomes 45. Exactly 90 and -90 are not turned.
        if (angleDegrees > 90 || angleDegrees < -90)
        {
            angleDegrees += 180;
        }

        return NormalizeAngle(angleDegrees);
    }

    private static double NormalizeAngle(double angleDegrees)
    {
        // The % operator keeps the sign of the dividend, so -30 % 360 is -30 and adding 360 gives
        // 330. Results fall in 0..360.
        var normalized = angleDegrees % 360.0;
        return normalized < 0 ? normalized + 360.0 : normalized;
    }

    private static double DistanceToSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        var projected = ProjectPointToSegment(point, start, end);
        return ScPoint.PreciseDistance(point, projected);
    }

    private static ScPoint ProjectPointToSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        var dx = end.PreciseX - start.PreciseX;
        var dy = end.PreciseY - start.PreciseY;
        var lengthSquared = dx * dx + dy * dy;
        // A segment of near-zero length has no direction, so its start is returned and the
        // division by zero is avoided.
        if (lengthSquared <= 1e-12)
        {
            return start;
        }

        // t is where the perpendicular foot lies along the segment: 0 at start, 1 at end. Clamping
        // keeps the result on the segment, with Z set to 0. Example on (0,0)-(10,0): the point
        // (5,3) gives t 0.5 and (5,0), while (12,3) gives t 1.2, which clamps to (10,0).
        var t = ((point.PreciseX - start.PreciseX) * dx + (point.PreciseY - start.PreciseY) * dy) / lengthSquared;
        t = Math.Clamp(t, 0.0, 1.0);
        return new ScPoint(start.PreciseX + t * dx, start.PreciseY + t * dy, 0.0);
    }
}
