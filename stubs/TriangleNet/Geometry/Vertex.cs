// Stands in for the TriangleNet library (TriangleNet.Geometry.Vertex): only what the TIN code calls.
namespace TriangleNet.Geometry;

/// <summary>
/// A point of the input polygon or of the mesh. The id given by the caller comes back unchanged
/// on the mesh's vertices; vertices the mesher inserts get ids above every input id.
/// </summary>
public class Vertex
{
    public Vertex(double x, double y, int id)
    {
        X = x;
        Y = y;
        ID = id;
    }

    public double X { get; }

    public double Y { get; }

    public int ID { get; }
}
