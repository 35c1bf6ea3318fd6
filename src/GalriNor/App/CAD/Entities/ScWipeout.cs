/*
 * Holds a closed polygon that is filled with the background color to hide what lies beneath it.
 * The entity owns its vertex list, changes it in place under every transform and raises the
 * geometry-changed notification after each change. Hit testing counts the whole interior as part
 * of the entity, and outline distance is measured over every edge, including the closing one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace GalriNor.App.CAD.Entities;

/// <summary>
/// DWG WIPEOUT의 도면 가림 영역입니다.
/// </summary>
public sealed class ScWipeout : ScEntity
{
    /// <summary>
    /// This list is owned here. The constructor and SetBoundaryVertices copy from the given sequence
    /// rather than keeping it.
    /// </summary>
    private readonly List<ScPoint> _boundaryVertices;

    public ScWipeout(
        IEnumerable<ScPoint> boundaryVertices,
        string layerName,
        string colorName,
        string lineTypeName,
        float lineWeight)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        _boundaryVertices = boundaryVertices.ToList();
    }

    public IReadOnlyList<ScPoint> BoundaryVertices => _boundaryVertices;

    /// <summary>
    /// The contents are replaced in place, so the list exposed through BoundaryVertices stays the
    /// same instance.
    /// </summary>
    public void SetBoundaryVertices(IEnumerable<ScPoint> boundaryVertices)
    {
        _boundaryVertices.Clear();
        _boundaryVertices.AddRange(boundaryVertices);
        NotifyGeometryChanged();
    }

    public override void Draw(SKCanvas c, Func<ScPoint, SKPoint> mapper, float scale, bool bg)
    {
        // Fewer than three vertices enclose no area, so nothing is drawn; this also keeps
        // BuildPath from reading an empty list.
        if (_boundaryVertices.Count < 3) return;
        using var path = BuildPath(mapper);
        // The fill is black on a dark background and white otherwise, so the area matches the
        // canvas.
        using var fill = new SKPaint
        {
            Color = bg ? SKColors.Black : SKColors.White,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        // 보조 프레임 없이 가림 영역 자체로 색칠합니다.
        c.DrawPath(path, fill);
        // An outline is drawn only while the wipeout is selected; otherwise it has no visible
        // border.
        if (IsSelected)
        {
            // 선택 표시는 선종 패턴 없이 실선으로 그립니다.
            var selectionStyle = CreatePaint(bg, scale);
            selectionStyle.PathEffect = null;
            c.DrawPath(path, selectionStyle);
        }
    }

    public override bool HitTest(ScPoint p, float tol)
        => ScHatch.IsInsidePolygon(_boundaryVertices, p) || DistanceToBoundary(p) <= tol;

    /// <summary>
    /// Any inside point scores 0, the closest possible distance; outside points return their
    /// boundary distance when it is within tol, else positive infinity.
    /// </summary>
    public override float GetHitDistance(ScPoint p, float tol)
    {
        if (ScHatch.IsInsidePolygon(_boundaryVertices, p)) return 0f;
        float d = DistanceToBoundary(p);
        return d <= tol ? d : float.PositiveInfinity;
    }

    public override IEnumerable<ScPoint> GetPoints() => _boundaryVertices;
    public override SKRect GetBounds()
        => _boundaryVertices.Count == 0 ? SKRect.Empty : ScEntity.GetBoundingRect(_boundaryVertices.ToArray());

    public override ScEntity Clone()
    {
        // The constructor copies the list, so the clone's vertices are independent of this one.
        var c = new ScWipeout(_boundaryVertices, LayerName, ColorName, LineTypeName, LineWeight);
        CopyStateTo(c); return c;
    }

    public override void Translate(float dx, float dy)
        => Translate((double)dx, (double)dy);

    public override void Translate(double dx, double dy)
    {
        for (int i = 0; i < _boundaryVertices.Count; i++)
            _boundaryVertices[i] = _boundaryVertices[i].Translate(dx, dy);
        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint center, float angleDeg)
    {
        for (int i = 0; i < _boundaryVertices.Count; i++)
            _boundaryVertices[i] = _boundaryVertices[i].RotateAround(center, angleDeg);
        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint center, float factor)
        => ScaleAbout(center, (double)factor);

    public override void ScaleAbout(ScPoint center, double factor)
    {
        for (int i = 0; i < _boundaryVertices.Count; i++)
            _boundaryVertices[i] = _boundaryVertices[i].ScaleAround(center, factor);
        NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint a, ScPoint b)
    {
        for (int i = 0; i < _boundaryVertices.Count; i++)
            _boundaryVertices[i] = ScEntity.ReflectPoint(_boundaryVertices[i], a, b);
        NotifyGeometryChanged();
    }

    private SKPath BuildPath(Func<ScPoint, SKPoint> mapper)
    {
        // Even-odd filling leaves areas that a self-crossing boundary covers twice unfilled.
        var path = new SKPath { FillType = SKPathFillType.EvenOdd };
        path.MoveTo(mapper(_boundaryVertices[0]));
        for (int i = 1; i < _boundaryVertices.Count; i++)
            path.LineTo(mapper(_boundaryVertices[i]));
        path.Close();
        return path;
    }

    private float DistanceToBoundary(ScPoint p)
    {
        float d = float.PositiveInfinity;
        for (int i = 0; i < _boundaryVertices.Count; i++)
        {
            ScPoint a = _boundaryVertices[i];
            // The modulo wraps the last vertex back to the first to close the polygon; with no
            // vertices the loop never runs and the distance stays infinite.
            ScPoint b = _boundaryVertices[(i + 1) % _boundaryVertices.Count];
            d = MathF.Min(d, global::Collections.GeometryOps.DistanceToSegment(p, a, b));
        }
        return d;
    }
}
