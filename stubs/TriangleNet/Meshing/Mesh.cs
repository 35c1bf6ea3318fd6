// Stands in for the TriangleNet library (the mesh and its triangles): only what the TIN code calls.
using TriangleNet.Geometry;

namespace TriangleNet.Meshing;

public class Mesh
{
    internal Mesh(IReadOnlyList<Triangle> triangles) => Triangles = triangles;

    /// <summary>Counter-clockwise triangles of the mesh.</summary>
    public IReadOnlyList<Triangle> Triangles { get; }
}

public class Triangle
{
    private readonly Vertex[] _vertices;

    internal Triangle(Vertex a, Vertex b, Vertex c) => _vertices = [a, b, c];

    /// <summary>Corner 0, 1 or 2, in counter-clockwise order.</summary>
    public Vertex GetVertex(int index) => _vertices[index];
}
