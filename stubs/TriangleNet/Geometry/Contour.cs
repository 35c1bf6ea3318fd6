// Stands in for the TriangleNet library (TriangleNet.Geometry.Contour): only what the TIN code calls.
namespace TriangleNet.Geometry;

/// <summary>
/// A closed ring of vertices. Consecutive vertices and the last and first one become constraint
/// segments when the contour is added to a polygon. <see cref="Convex"/> says the ring is convex,
/// so a hole seed may be taken at its centroid.
/// </summary>
public class Contour
{
    public Contour(IEnumerable<Vertex> points, int marker, bool convex)
    {
        Points = points.ToList();
        Marker = marker;
        Convex = convex;
    }

    public List<Vertex> Points { get; }

    public int Marker { get; }

    public bool Convex { get; }
}
