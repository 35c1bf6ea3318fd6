/*
 * Stores a closed polygon as a mutable list of vertices. It draws that polygon as a translucent
 * fill with an outline on top, and hit-tests it by containment or by nearness to an edge. Every
 * transform rewrites the vertices in place and then calls NotifyGeometryChanged.
 */
using SkiaSharp;
using Collections;
namespace GalriNor.App.CAD.Entities;

public sealed class ScRegion : ScEntity
{
    private readonly List<ScPoint> _vertices;

    public ScRegion(
        IEnumerable<ScPoint> vertices,
        string layerName,
        string colorName,
        string lineTypeName,
        float lineWeight)
        : base(layerName, colorName, lineTypeName, lineWeight)
    {
        // ToList copies the input into a new list owned by this region, so the in-place transforms
        // below never write into the caller's collection.
        _vertices = vertices.ToList();
    }

    public IReadOnlyList<ScPoint> Vertices => _vertices;

    /// <summary>
    /// Taking the absolute value makes the area independent of the sign SignedArea returns for the
    /// vertex order.
    /// </summary>
    public double Area => Math.Abs(GeometryOps.SignedArea(_vertices));

    public override void Draw(
        SKCanvas canvas,
        Func<ScPoint, SKPoint> worldToScreen,
        float hitTolerance,
        bool printMode)
    {
        // Fewer than three vertices enclose nothing, so neither fill nor outline is drawn.
        if (_vertices.Count < 3)
        {
            return;
        }

        using var path = new SKPath();
        path.MoveTo(worldToScreen(_vertices[0]));
        for (var index = 1; index < _vertices.Count; index++)
        {
            path.LineTo(worldToScreen(_vertices[index]));
        }

        path.Close();

        using var fill = new SKPaint
        {
            Color = ResolveDrawColor(printMode).WithAlpha(IsSelected ? (byte)70 : (byte)35),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };

        canvas.DrawPath(path, fill);
        // The outline is drawn after the fill so it stays visible over it.
        var outline = CreatePaint(printMode, hitTolerance);
        canvas.DrawPath(path, outline);
    }

    public override bool HitTest(ScPoint point, float tolerance)
    {
        if (ScHatch.IsInsidePolygon(_vertices, point))
        {
            return true;
        }

        for (var index = 0; index < _vertices.Count; index++)
        {
            // The modulo pairs the last vertex with the first, so the closing edge is tested too;
            // with four vertices, index 3 pairs with index 0.
            if (GeometryOps.DistanceToSegment(point, _vertices[index], _vertices[(index + 1) % _vertices.Count]) <= tolerance)
            {
                return true;
            }
        }

        return false;
    }

    public override IEnumerable<ScPoint> GetPoints()
    {
        return _vertices;
    }

    public override SKRect GetBounds()
    {
        // An empty region returns SKRect.Empty instead of building a box from no points.
        return _vertices.Count == 0 ? SKRect.Empty : GetBoundingRect(_vertices.ToArray());
    }

    public override ScEntity Clone()
    {
        // The constructor copies the list, so transforming the clone leaves this region unchanged.
        var clone = new ScRegion(_vertices, LayerName, ColorName, LineTypeName, LineWeight);
        CopyStateTo(clone);
        return clone;
    }

    public override void Translate(float dx, float dy)
    {
        // The float overload widens to the double overload so both share one implementation.
        Translate((double)dx, (double)dy);
    }

    public override void Translate(double dx, double dy)
    {
        for (var index = 0; index < _vertices.Count; index++)
        {
            _vertices[index] = _vertices[index].Translate(dx, dy);
        }

        NotifyGeometryChanged();
    }

    public override void RotateAbout(ScPoint origin, float degrees)
    {
        for (var index = 0; index < _vertices.Count; index++)
        {
            _vertices[index] = _vertices[index].RotateAround(origin, degrees);
        }

        NotifyGeometryChanged();
    }

    public override void ScaleAbout(ScPoint origin, float factor)
    {
        ScaleAbout(origin, (double)factor);
    }

    public override void ScaleAbout(ScPoint origin, double factor)
    {
        for (var index = 0; index < _vertices.Count; index++)
        {
            _vertices[index] = _vertices[index].ScaleAround(origin, factor);
        }

        NotifyGeometryChanged();
    }

    public override void Mirror(ScPoint lineStart, ScPoint lineEnd)
    {
        for (var index = 0; index < _vertices.Count; index++)
        {
            _vertices[index] = ReflectPoint(_vertices[index], lineStart, lineEnd);
        }

        NotifyGeometryChanged();
    }
}
