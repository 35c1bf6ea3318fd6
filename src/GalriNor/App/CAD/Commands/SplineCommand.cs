/*
 * Collects picked points into a vertex list, previews a Catmull-Rom smoothed curve through them
 * and the live cursor, and on finish adds one polyline built from the smoothed points to the
 * drawing with undo. Point clicks and cursor moves update the shared vertex list and current
 * point. Text input either commits or removes the last vertex. Draw re-smooths on every call
 * without caching. Smoothing inserts ten samples per span between neighbouring vertices, so the
 * stored result is a dense chain of straight segments.
 */
using CadImport;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD.Entities;
using SkiaSharp;

namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Draws a smoothed polyline through picked vertices. Each click appends a vertex; finishing
/// commits the Catmull-Rom smoothed polyline using the current layer, color, linetype and lineweight.
/// </summary>
public sealed class SplineCommand : ICadCommand, ISnapPointProvider
{
    /// <summary>
    /// Picked vertices in click order; back input removes only the last one, and a commit needs at
    /// least two.
    /// </summary>
    private readonly List<ScPoint> _vertices = new();
    private readonly CadDrawing _document;
    private readonly CommandHistory _commandContext;
    /// <summary>
    /// Latest click or cursor position, used only as the trailing preview vertex in Draw; null once
    /// every vertex has been backed out.
    /// </summary>
    private ScPoint? _currentPoint;
    private bool _complete;

    public SplineCommand(CadDrawing document, CommandHistory commandContext)
    {
        _document = document;
        _commandContext = commandContext;
    }

    public string Name => StringTable.CommandSpline();
    public CadToolKind Tool => CadToolKind.Multiline;
    public bool IsComplete
    {
        get => _complete;
        private set => _complete = value;
    }

    /// <summary>
    /// Snapping measures from the last picked vertex; with no vertices there is no reference point.
    /// </summary>
    public ScPoint? SnapReferencePoint => _vertices.Count == 0 ? null : _vertices[^1];

    public void Start()
    {
        _commandContext.Record(StringTable.SplinePrompt());
        _commandContext.Record(StringTable.SplineInteraction());
    }

    public bool HandleTextInput(string text)
    {
        // After trimming, a plain Enter becomes an empty string and commits the same way as the
        // finish keywords.
        var normalized = text.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized == StringTable.CommandInputFinish() ||
            normalized == StringTable.SplineCommitInput())
        {
            CommitSpline();
            return true;
        }

        if (normalized == StringTable.CommandInputBackshort() ||
            normalized == StringTable.CommandInputBack())
        {
            RemoveLastVertex();
            return true;
        }

        // Unrecognised text is reported as not handled and leaves the vertices untouched.
        return false;
    }

    public void HandlePointInput(ScPoint worldPoint)
    {
        _vertices.Add(worldPoint);
        _currentPoint = worldPoint;
        _commandContext.Record(_vertices.Count == 1
            ? StringTable.SplineFirstPointClickedPrompt()
            : StringTable.SplineNextPointPrompt());
    }

    public void HandlePointMove(ScPoint worldPoint)
    {
        _currentPoint = worldPoint;
    }

    public void Draw(SKCanvas canvas, ViewTransform mapper, bool isDark)
    {
        // The vertices are copied so the cursor point never lands in the real list. Before the
        // first click there is nothing to preview. One vertex plus the cursor draws a single
        // straight segment, because fewer than three points skip smoothing.
        var previewVertices = _vertices.ToList();
        if (_currentPoint is { } cursor && previewVertices.Count > 0)
            previewVertices.Add(cursor);

        var smoothed = SmoothCatmullRom(previewVertices);
        if (smoothed.Count < 2)
            return;

        using var paint = _document.CreateCurrentPaint(isDark);

        // Smoothed points are joined as straight screen-space segments; three vertices give 21
        // points and so 20 lines.
        for (var i = 0; i < smoothed.Count - 1; i++)
        {
            canvas.DrawLine(mapper.WorldToScreen(smoothed[i]), mapper.WorldToScreen(smoothed[i + 1]), paint);
        }
    }

    public void Cancel()
    {
        // Cancelling only ends the command; picked vertices are dropped without adding an entity
        // or recording a message.
        IsComplete = true;
    }

    private void RemoveLastVertex()
    {
        if (_vertices.Count == 0)
        {
            _commandContext.Record(StringTable.SplineNoVertex());
            _commandContext.Record(StringTable.SplineInteraction());
            return;
        }

        _vertices.RemoveAt(_vertices.Count - 1);
        // The preview anchor falls back to the new last vertex, so the rubber band stops there
        // until the cursor moves again.
        _currentPoint = _vertices.Count > 0 ? _vertices[^1] : null;
        _commandContext.Record(StringTable.SplineRemovedVertex());
        _commandContext.Record(_vertices.Count == 0
            ? StringTable.SplineInteraction()
            : StringTable.SplineNextPointPrompt());
    }

    private void CommitSpline()
    {
        // One vertex cannot form a line, so the command stays active with a prompt matching how
        // many vertices exist.
        if (_vertices.Count < 2)
        {
            _commandContext.Record(StringTable.SplineNeedsTwoVertices());
            _commandContext.Record(_vertices.Count == 0
                ? StringTable.SplineInteraction()
                : StringTable.SplineNextPointPrompt());
            return;
        }

        // Built from the smoothed points rather than the clicked ones, so n clicked vertices (n of
        // three or more) store (n−1)·10+1 points.
        var polyline = new ScPolyline(
            SmoothCatmullRom(_vertices),
            _document.CurrentLayerName,
            _document.CurrentColorName,
            _document.CurrentLineTypeName,
            _document.CurrentLineWeight,
            false);

        _document.AddEntityWithUndo(polyline);
        _commandContext.Record(StringTable.SplineCommittedPrompt());
        IsComplete = true;
    }

    private static List<ScPoint> SmoothCatmullRom(IReadOnlyList<ScPoint> vertices)
    {
        // Two or fewer points come back as a plain copy, so two clicks commit a straight line.
        if (vertices.Count < 3)
            return vertices.ToList();

        var result = new List<ScPoint>();
        const int segmentsPerSpan = 10;
        // Each span between vertices i and i+1 uses its neighbours as tangent guides, and the end
        // indices are clamped so the first or last vertex repeats. For example, with three
        // vertices span 0 uses v0,v0,v1,v2 and span 1 uses v0,v1,v2,v2.
        for (var i = 0; i < vertices.Count - 1; i++)
        {
            var p0 = vertices[Math.Max(i - 1, 0)];
            var p1 = vertices[i];
            var p2 = vertices[i + 1];
            var p3 = vertices[Math.Min(i + 2, vertices.Count - 1)];

            // t runs 0, 0.1 … 0.9, so each span adds ten samples but never its own end point,
            // which avoids duplicates where spans meet.
            for (var step = 0; step < segmentsPerSpan; step++)
            {
                var t = step / (float)segmentsPerSpan;
                result.Add(CatmullRom(p0, p1, p2, p3, t));
            }
        }

        // The last vertex is appended because no span samples t=1; three vertices give 2×10+1=21
        // points.
        result.Add(vertices[^1]);
        return result;
    }

    /// <summary>
    /// Uniform Catmull-Rom evaluation between p1 and p2. At t=0 every term but 2·p1 vanishes,
    /// giving p1. At t=1 the coefficients sum to 2·p2, giving p2, so the curve passes through every
    /// clicked vertex.
    /// </summary>
    private static ScPoint CatmullRom(ScPoint p0, ScPoint p1, ScPoint p2, ScPoint p3, float t)
    {
        var t2 = t * t;
        var t3 = t2 * t;

        var x = 0.5f * ((2f * p1.X) +
                        (p2.X - p0.X) * t +
                        ((2f * p0.X) - (5f * p1.X) + (4f * p2.X) - p3.X) * t2 +
                        (-p0.X + (3f * p1.X) - (3f * p2.X) + p3.X) * t3);

        var y = 0.5f * ((2f * p1.Y) +
                        (p2.Y - p0.Y) * t +
                        ((2f * p0.Y) - (5f * p1.Y) + (4f * p2.Y) - p3.Y) * t2 +
                        (-p0.Y + (3f * p1.Y) - (3f * p2.Y) + p3.Y) * t3);

        // Z is set to zero whatever Z the inputs carry, so the curve is always flat.
        return new ScPoint(x, y, 0);
    }
}
