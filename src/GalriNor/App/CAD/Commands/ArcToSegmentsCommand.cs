/*
 * Replaces a picked arc with a polyline whose vertices lie on the arc, spaced either by a fixed
 * segment count or by a chord-based angle step. HandlePointInput keeps prompting until an arc is
 * hit. It then builds the vertices, records an undo checkpoint, optionally removes the arc, adds
 * the polyline and resets the selection. Blank text ends the command with no change.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using SkiaSharp;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
namespace GalriNor.App.CAD.Commands;
public sealed class ArcToSegmentsCommand : ICadCommand, IObjectPickCommand
{
    /// <summary>
    /// Caps both the segment count and the iterations of the chord-tolerance loop, which bounds the
    /// size of the vertex list.
    /// </summary>
    private const int MaximumVertexCount = 10000;
    private readonly CadDrawing _document;
    private readonly CommandHistory _session;
    private readonly ArcToSegmentsOptions _options;
    private bool _isComplete;

    public ArcToSegmentsCommand(CadDrawing document, CommandHistory session, ArcToSegmentsOptions options) {
        _document = document;
        _session = session;
        _options = options;
    }

    public string Name => StringTable.aXu();
    public CadToolKind Tool => CadToolKind.Revert;
    public bool IsComplete { get => _isComplete; private set => _isComplete = value; }
    public bool IsPickingObject => !IsComplete;
    public CadToolMode InputMode => CadToolMode.Draw;

    public void Start() { _session.Record(StringTable.ejT()); _session.Record(StringTable.ejt()); }

    public bool HandleTextInput(string value) {
        if (!string.IsNullOrWhiteSpace(value)) { return false; }

        _session.Record(StringTable.ejU());
        IsComplete = true;
        return true;
    }

    public void HandlePointInput(ScPoint point) {
        var entity = _document.HitTestEntity(point);
        if (entity is not ScArc arc) {
            _session.Record(entity is null ? StringTable.ciB() : StringTable.eju());
            _session.Record(StringTable.ejt());
            return;
        }

        var vertexPoints = GetVertexPoints(arc, _options);
        // A non-positive tolerance or radius yields no vertices, and a zero sweep yields only the
        // start point; either case ends the command without editing the drawing.
        if (vertexPoints.Count < 2) {
            _session.Record(StringTable.ejV());
            IsComplete = true;
            return;
        }

        var polyline = new ScPolyline(
            vertexPoints,
            _options.PreserveSourceProperties ? arc.LayerName : _document.CurrentLayerName,
            _options.PreserveSourceProperties ? arc.ColorName : _document.CurrentColorName,
            _options.PreserveSourceProperties ? arc.LineTypeName : _document.CurrentLineTypeName,
            _options.PreserveSourceProperties ? arc.LineWeight : _document.CurrentLineWeight);
        // Line type scale always comes from the arc, whatever PreserveSourceProperties says.
        polyline.SetLineTypeScale(arc.LineTypeScale);
        _document.RecordUndoCheckpoint();
        if (_options.EraseSourceArc) { _document.RemoveEntity(arc); }
        _document.AddEntityInternal(polyline);
        _document.Selection.ResetSelection(_document.Entities);
        _document.MarkDirty();
        _session.Record(StringTable.ejv());
        IsComplete = true;
    }

    public void HandlePointMove(ScPoint point) { }
    public void Draw(SKCanvas canvas, ViewTransform transform, bool dark) { }
    public void Cancel() { IsComplete = true; }

    private static IReadOnlyList<ScPoint> GetVertexPoints(ScArc arc, ArcToSegmentsOptions options)
    {
        return options.Mode switch
        {
            ArcToSegmentsMode.SegmentCount => GetVertexPointsBySegmentCount(arc, Math.Max(2, (int)Math.Round(options.Value))),
            _ => GetVertexPointsByChordTolerance(arc, (float)options.Value)
        };
    }

    private static IReadOnlyList<ScPoint> GetVertexPointsBySegmentCount(ScArc arc, int segmentCount)
    {
        segmentCount = Math.Clamp(segmentCount, 2, MaximumVertexCount);
        var points = new List<ScPoint>(segmentCount + 1);
        // Start 0, sweep 90 and 4 segments give delta 22.5 and points at 0, 22.5, 45, 67.5 and 90
        // degrees; a negative sweep gives a negative delta and walks clockwise.
        var delta = arc.SweepAngleDegrees / segmentCount;
        for (var index = 0; index <= segmentCount; index++) {
            points.Add(PointAt(arc, arc.StartAngleDegrees + delta * index));
        }

        return points;
    }

    private static IReadOnlyList<ScPoint> GetVertexPointsByChordTolerance(ScArc arc, float maximumChordError)
    {
        if (maximumChordError <= 0f || arc.Radius <= 0f) { return Array.Empty<ScPoint>(); }

        var points = new List<ScPoint> { PointAt(arc, arc.StartAngleDegrees) };
        var totalDeltaRadians = MathF.Abs(arc.SweepAngleDegrees) * MathF.PI / 180f;
        var direction = MathF.Sign(arc.SweepAngleDegrees);
        if (direction == 0f) { return points; }

        // The step is the angle that subtends a chord as long as the value: value 1 on radius 1
        // gives 2·asin(0.5) = 60 degrees. Capping the ratio at 1 keeps Asin defined and limits a
        // step to 180 degrees.
        var deltaRadians = 2f * MathF.Asin(MathF.Min(maximumChordError / (2f * arc.Radius), 1f));
        if (deltaRadians <= 0f) { return points; }

        var angle = arc.StartAngleDegrees;
        var remaining = totalDeltaRadians;
        var guard = 0;
        // Each pass steps by the smaller of the step and the angle that remains, so the last
        // vertex lands on the arc end. A 90 degree sweep with 60 degree steps gives points at 0,
        // 60 and 90.
        while (remaining > 0.0001f && guard++ < MaximumVertexCount) {
            var step = MathF.Min(deltaRadians, remaining);
            angle += direction * step * 180f / MathF.PI;
            points.Add(PointAt(arc, angle));
            remaining -= step;
        }

        // If the iteration cap stopped the loop, the exact end point is appended so the polyline
        // still reaches the end of the arc.
        if (guard >= MaximumVertexCount) { points.Add(PointAt(arc, arc.StartAngleDegrees + arc.SweepAngleDegrees)); }
        return points;
    }

    private static ScPoint PointAt(ScArc arc, float angleDegrees)
    {
        var radians = angleDegrees * MathF.PI / 180f;
        return new ScPoint(arc.Center.X + MathF.Cos(radians) * arc.Radius, arc.Center.Y + MathF.Sin(radians) * arc.Radius);
    }
}
