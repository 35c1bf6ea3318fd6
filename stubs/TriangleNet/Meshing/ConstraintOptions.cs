// Stands in for the TriangleNet library (TriangleNet.Meshing.ConstraintOptions): only what the TIN code calls.
namespace TriangleNet.Meshing;

public class ConstraintOptions
{
    /// <summary>
    /// True: conforming Delaunay (NetTopologySuite may insert vertices along segments until every
    /// triangle is Delaunay). False: constrained Delaunay, no vertices are added.
    /// </summary>
    public bool ConformingDelaunay { get; set; }

    /// <summary>Segment splitting level asked by the caller; NetTopologySuite picks the split points itself. 2: no segment is split, so no conforming pass (constrained Delaunay).</summary>
    public int SegmentSplitting { get; set; }
}
