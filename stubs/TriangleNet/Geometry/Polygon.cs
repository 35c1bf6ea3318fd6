// Stands in for the TriangleNet library (TriangleNet.Geometry.Polygon): only what the TIN code calls.
using NetTopologySuite.Geometries;

namespace TriangleNet.Geometry;

/// <summary>
/// Input of the mesher: vertices, constraint segments and hole seeds. A contour added as a
/// boundary (not as a hole) bounds the mesh: triangles outside every such contour are dropped.
/// Without a boundary contour the mesh covers the convex hull of the vertices.
/// </summary>
public class Polygon
{
    private static readonly GeometryFactory Factory = new();

    public List<Vertex> Points { get; } = [];

    public List<Segment> Segments { get; } = [];

    /// <summary>Seed points inside holes; the triangles around each seed, up to the segments, are removed.</summary>
    public List<(double X, double Y)> Holes { get; } = [];

    /// <summary>True once a contour has been added as a boundary.</summary>
    public bool HasBoundary { get; private set; }

    public void Add(Vertex vertex) => Points.Add(vertex);

    /// <summary>Adds a constraint segment carrying the given boundary mark.</summary>
    public void Add(Segment segment, int marker)
    {
        segment.Label = marker;
        Segments.Add(segment);
    }

    /// <summary>Adds a boundary contour whose segments carry the given mark.</summary>
    public void Add(Contour contour, int marker)
    {
        AddRing(contour, marker);
        HasBoundary = true;
    }

    /// <summary>Adds a contour with its own mark, as a boundary or, when <paramref name="hole"/> is true, as a hole.</summary>
    public void Add(Contour contour, bool hole)
    {
        AddRing(contour, contour.Marker);
        if (!hole)
        {
            HasBoundary = true;
            return;
        }

        if (contour.Points.Count < 3)
        {
            return;
        }

        if (contour.Convex)
        {
            Holes.Add((contour.Points.Average(p => p.X), contour.Points.Average(p => p.Y)));
            return;
        }

        var ring = contour.Points.Select(p => new Coordinate(p.X, p.Y)).ToList();
        if (!ring[0].Equals2D(ring[^1]))
        {
            ring.Add(ring[0].Copy());
        }

        if (ring.Count < 4)
        {
            return;
        }

        var interior = Factory.CreatePolygon(ring.ToArray()).InteriorPoint;
        if (!interior.IsEmpty)
        {
            Holes.Add((interior.X, interior.Y));
        }
    }

    private void AddRing(Contour contour, int marker)
    {
        var points = contour.Points;
        foreach (var point in points)
        {
            Points.Add(point);
        }

        for (var i = 0; i < points.Count; i++)
        {
            Add(new Segment(points[i], points[(i + 1) % points.Count]), marker);
        }
    }
}
