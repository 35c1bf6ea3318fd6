// Stands in for the TriangleNet library (TriangleNet.Geometry.Segment): only what the TIN code calls.
namespace TriangleNet.Geometry;

/// <summary>A constraint segment between two vertices; the mesh keeps it as an edge (or a chain of edges).</summary>
public class Segment
{
    public Segment(Vertex v0, Vertex v1)
    {
        P0 = v0;
        P1 = v1;
    }

    public Vertex P0 { get; }

    public Vertex P1 { get; }

    /// <summary>Boundary mark given when the segment is added to a polygon.</summary>
    public int Label { get; internal set; }
}
