/*
 * Builds triangle meshes over XYZ points and maintains per-triangle data on them. Triangulate
 * hands deduplicated points, their convex hull and breakline segments to the Triangle.NET
 * GenericMesher, then maps mesh vertices back to the input elevations. TriangulateIncremental is a
 * self-contained Bowyer-Watson insertion over a temporary enclosing triangle. The remaining public
 * methods work on an existing triangle list in place: RebuildAdjacency links triangles that share
 * an edge, SmoothElevations fills missing elevations from neighbours, and MarkBreaklineEdges
 * resets edge visibility flags.
 */
using TriangleNet.Geometry;
using TriangleNet.Meshing;

namespace GalriNor.App.Services.Terrain;

public sealed class TriangulationService
{
    public List<TinTriangle> Triangulate(
        IReadOnlyList<TinPoint> points,
        IReadOnlyList<TinBreakline> breaklines,
        bool conformingDelaunay,
        CancellationToken cancellationToken = default)
    {
        // Fewer than three input points give an empty mesh.
        var source = points.ToList();
        if (source.Count < 3)
        {
            return [];
        }

        cancellationToken.ThrowIfCancellationRequested();

        var polygon = new Polygon();
        var pointIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var orderedPoints = new List<TinPoint>();
        var vertices = new List<Vertex>();

        // Points are merged by XY written with up to 9 decimals, and the first point at a position
        // keeps its Z. The vertex ID is the point's index in orderedPoints, which ReadMeshVertex
        // later uses to recover the full point.
        int GetOrAddPoint(TinPoint point)
        {
            var key = PositionKey(point);
            if (pointIds.TryGetValue(key, out var existing))
            {
                return existing;
            }

            var id = orderedPoints.Count;
            pointIds[key] = id;
            orderedPoints.Add(point);
            var vertex = new Vertex(point.X, point.Y, id);
            vertices.Add(vertex);
            polygon.Add(vertex);
            return id;
        }

        Vertex GetVertex(int id) => vertices[id];
        // Breakline ends also become mesh points. A segment is skipped when both ends merge into
        // one position.
        void AddBoundary(TinPoint a, TinPoint b)
        {
            var ia = GetOrAddPoint(a);
            var ib = GetOrAddPoint(b);
            if (ia != ib)
            {
                polygon.Add(new Segment(vertices[ia], vertices[ib]), 0);
            }
        }

        foreach (var point in source)
        {
            GetOrAddPoint(point);
        }

        // The hull is taken before any breakline points are added. Collinear-only input gives
        // fewer than three hull vertices and no hull contour.
        var hull = ConvexHullIds(vertices);
        if (hull.Count >= 3)
        {
            var hullContour = new Contour(hull.Select(GetVertex).ToList(), 0, true);
            polygon.Add(hullContour, 1);
        }

        foreach (var breakline in breaklines)
        {
            for (var i = 0; i < breakline.Vertices.Count - 1; i++)
            {
                AddBoundary(breakline.Vertices[i], breakline.Vertices[i + 1]);
            }

            // The closing segment is only added for a closed breakline of more than two vertices.
            if (breakline.IsClosed && breakline.Vertices.Count > 2)
            {
                AddBoundary(breakline.Vertices[^1], breakline.Vertices[0]);
            }
        }

        var options = new ConstraintOptions
        {
            ConformingDelaunay = conformingDelaunay,
            SegmentSplitting = 2
        };
        cancellationToken.ThrowIfCancellationRequested();
        var mesh = new GenericMesher().Triangulate(polygon, options);
        cancellationToken.ThrowIfCancellationRequested();

        var triangles = new List<TinTriangle>(mesh.Triangles.Count);
        foreach (var triangle in mesh.Triangles)
        {
            var a = ReadMeshVertex(triangle.GetVertex(0));
            var b = ReadMeshVertex(triangle.GetVertex(1));
            var c = ReadMeshVertex(triangle.GetVertex(2));
            var item = new TinTriangle(a, b, c);
            // Triangles with a 2D area of 1e-9 or less are dropped.
            if (item.Area2D > 1e-9)
            {
                triangles.Add(item);
            }
        }

        return triangles;

        // Vertices whose ID indexes orderedPoints return the stored input point. Any other vertex
        // keeps its own XY and takes Z from the nearest source point in XY, found by a linear
        // scan.
        TinPoint ReadMeshVertex(Vertex vertex)
        {
            var id = vertex.ID;
            if (id >= 0 && id < orderedPoints.Count)
            {
                return orderedPoints[id];
            }

            var nearest = source[0];
            var best = double.MaxValue;
            foreach (var candidate in source)
            {
                var dx = candidate.X - vertex.X;
                var dy = candidate.Y - vertex.Y;
                var distance = dx * dx + dy * dy;
                if (distance < best)
                {
                    best = distance;
                    nearest = candidate;
                }
            }

            return new TinPoint(vertex.X, vertex.Y, nearest.Z);
        }
    }

    /// <summary>
    /// For each point, it removes every triangle whose circumcircle holds the point. It keeps the
    /// edges of that hole that no other removed triangle shares, and joins each of them to the
    /// point. Any triangle that uses a super-triangle corner is dropped at the end.
    /// </summary>
    public List<TinTriangle> TriangulateIncremental(
        IReadOnlyList<TinPoint> points,
        CancellationToken cancellationToken = default)
    {
        var source = points.ToList();
        if (source.Count < 3)
        {
            return [];
        }

        var (a, b, c) = CreateSuperTriangle(source);
        var mesh = new List<TinTriangle> { new(a, b, c) };
        var counter = 0;

        foreach (var point in source)
        {
            // Cancellation is checked on every 64th point.
            if ((++counter & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            var badTriangles = mesh.Where(t => InCircumcircle(point, t)).ToList();
            var boundaryEdges = new List<TinEdge>();

            foreach (var triangle in badTriangles)
            {
                foreach (var edge in triangle.Edges)
                {
                    // An edge counts as shared when another bad triangle has a matching edge
                    // within 1e-6. Only unshared edges outline the hole.
                    var shared = badTriangles.Count(candidate =>
                        !ReferenceEquals(candidate, triangle) &&
                        candidate.Edges.Any(candidateEdge => candidateEdge.Matches(edge, 1e-6)));
                    if (shared == 0)
                    {
                        boundaryEdges.Add(edge);
                    }
                }
            }

            mesh.RemoveAll(badTriangles.Contains);

            foreach (var edge in boundaryEdges)
            {
                var candidate = new TinTriangle(edge.Start, edge.End, point);
                // Triangles of 2D area 1e-10 or less are not added.
                if (candidate.Area2D > 1e-10)
                {
                    mesh.Add(candidate);
                }
            }
        }

        mesh.RemoveAll(t => TouchesSuperTriangle(t, a, b, c));
        return mesh;
    }

    /// <summary>
    /// Edges are matched by their ToKey(6) string. The first triangle to reach a key stores it, and
    /// the second removes it and links both sides. A third triangle on the same key starts a new
    /// entry. Edge index 0 is AB, 1 is BC and 2 is CA, and unmatched edges stay null.
    /// </summary>
    public void RebuildAdjacency(IReadOnlyList<TinTriangle> triangles)
    {
        var edgeOwners = new Dictionary<string, (int Triangle, int Edge)>(StringComparer.Ordinal);

        for (var i = 0; i < triangles.Count; i++)
        {
            var triangle = triangles[i];
            triangle.AdjacentAB = null;
            triangle.AdjacentBC = null;
            triangle.AdjacentCA = null;
        }

        for (var i = 0; i < triangles.Count; i++)
        {
            var triangle = triangles[i];
            AssignEdge(new TinEdge(triangle.VertexA, triangle.VertexB).ToKey(6), i, 0);
            AssignEdge(new TinEdge(triangle.VertexB, triangle.VertexC).ToKey(6), i, 1);
            AssignEdge(new TinEdge(triangle.VertexC, triangle.VertexA).ToKey(6), i, 2);
        }

        void AssignEdge(string key, int triangleIndex, int edgeIndex)
        {
            if (edgeOwners.Remove(key, out var other))
            {
                SetEdge(triangles[other.Triangle], other.Edge, triangleIndex);
                SetEdge(triangles[triangleIndex], edgeIndex, other.Triangle);
            }
            else
            {
                edgeOwners[key] = (triangleIndex, edgeIndex);
            }
        }

        static void SetEdge(TinTriangle triangle, int edge, int adjacent)
        {
            switch (edge)
            {
                case 0: triangle.AdjacentAB = adjacent; break;
                case 1: triangle.AdjacentBC = adjacent; break;
                default: triangle.AdjacentCA = adjacent; break;
            }
        }
    }

    /// <summary>
    /// Gives every vertex without a usable elevation (NaN or infinite Z) the mean elevation of its
    /// neighbours along the mesh edges, repeating until no such vertex can gain one. Measured
    /// elevations are left as they are.
    /// </summary>
    public void SmoothElevations(List<TinTriangle> triangles)
    {
        // Vertices are keyed by their exact X and Y. When one position appears with different Z
        // values, the last Z seen is used for every triangle.
        var neighbours = new Dictionary<(double X, double Y), HashSet<(double X, double Y)>>();
        var elevations = new Dictionary<(double X, double Y), double>();
        foreach (var triangle in triangles)
        {
            TinPoint[] corners = [triangle.VertexA, triangle.VertexB, triangle.VertexC];
            for (var i = 0; i < 3; i++)
            {
                var key = (corners[i].X, corners[i].Y);
                elevations[key] = corners[i].Z;
                if (!neighbours.TryGetValue(key, out var set))
                {
                    neighbours[key] = set = [];
                }

                set.Add((corners[(i + 1) % 3].X, corners[(i + 1) % 3].Y));
                set.Add((corners[(i + 2) % 3].X, corners[(i + 2) % 3].Y));
            }
        }

        var missing = elevations.Keys.Where(key => !double.IsFinite(elevations[key])).ToList();
        while (missing.Count > 0)
        {
            // New values are gathered apart from the table and applied only after the pass. As a
            // result, fills spread one ring of neighbours per pass, and a vertex with neighbours
            // 10, 20 and a missing one gets 15.
            var filled = new Dictionary<(double X, double Y), double>();
            foreach (var key in missing)
            {
                var known = neighbours[key].Select(n => elevations[n]).Where(double.IsFinite).ToList();
                if (known.Count > 0)
                {
                    filled[key] = known.Average();
                }
            }

            // The loop stops when no missing vertex has a known neighbour, leaving those vertices
            // non-finite.
            if (filled.Count == 0)
            {
                break;
            }

            foreach (var (key, z) in filled)
            {
                elevations[key] = z;
            }

            missing = missing.Where(key => !filled.ContainsKey(key)).ToList();
        }

        foreach (var triangle in triangles)
        {
            triangle.VertexA = triangle.VertexA with { Z = elevations[(triangle.VertexA.X, triangle.VertexA.Y)] };
            triangle.VertexB = triangle.VertexB with { Z = elevations[(triangle.VertexB.X, triangle.VertexB.Y)] };
            triangle.VertexC = triangle.VertexC with { Z = elevations[(triangle.VertexC.X, triangle.VertexC.Y)] };
        }
    }

    public void MarkBreaklineEdges(IReadOnlyList<TinTriangle> triangles, IReadOnlyList<TinBreakline> breaklines)
    {
        if (breaklines.Count == 0)
        {
            return;
        }

        // The keys are built with ToKey(6), the same form RebuildAdjacency uses, and run in both
        // directions for closed breaklines.
        var breaklineKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var breakline in breaklines)
        {
            for (var i = 0; i < breakline.Vertices.Count - 1; i++)
            {
                breaklineKeys.Add(new TinEdge(breakline.Vertices[i], breakline.Vertices[i + 1]).ToKey(6));
            }

            if (breakline.IsClosed && breakline.Vertices.Count > 2)
            {
                breaklineKeys.Add(new TinEdge(breakline.Vertices[^1], breakline.Vertices[0]).ToKey(6));
            }
        }

        foreach (var triangle in triangles)
        {
            triangle.IsEdgeABVisible = true;
            triangle.IsEdgeBCVisible = true;
            triangle.IsEdgeCAVisible = true;
            _ = breaklineKeys.Contains(new TinEdge(triangle.VertexA, triangle.VertexB).ToKey(6));
        }
    }

    /// <summary>
    /// Uses the standard in-circle determinant of the offsets from the point. The sign of the test
    /// is flipped by the triangle's winding, so clockwise and counter-clockwise triangles are both
    /// handled, and results within 1e-9 of zero count as outside.
    /// </summary>
    private static bool InCircumcircle(TinPoint point, TinTriangle triangle)
    {
        var adx = triangle.VertexA.X - point.X;
        var ady = triangle.VertexA.Y - point.Y;
        var bdx = triangle.VertexB.X - point.X;
        var bdy = triangle.VertexB.Y - point.Y;
        var cdx = triangle.VertexC.X - point.X;
        var cdy = triangle.VertexC.Y - point.Y;
        var det =
            (adx * adx + ady * ady) * (bdx * cdy - cdx * bdy) -
            (bdx * bdx + bdy * bdy) * (adx * cdy - cdx * ady) +
            (cdx * cdx + cdy * cdy) * (adx * bdy - bdx * ady);
        var orientation =
            (triangle.VertexB.X - triangle.VertexA.X) * (triangle.VertexC.Y - triangle.VertexA.Y) -
            (triangle.VertexB.Y - triangle.VertexA.Y) * (triangle.VertexC.X - triangle.VertexA.X);
        return orientation > 0 ? det > 1e-9 : det < -1e-9;
    }

    /// <summary>
    /// Tests each vertex against all three corners, so any corner in any slot counts.
    /// </summary>
    private static bool TouchesSuperTriangle(TinTriangle triangle, TinPoint a, TinPoint b, TinPoint c)
        => triangle.VertexA.Equals(a) || triangle.VertexB.Equals(b) || triangle.VertexC.Equals(c) ||
           triangle.VertexA.Equals(b) || triangle.VertexA.Equals(c) || triangle.VertexB.Equals(a) ||
           triangle.VertexB.Equals(c) || triangle.VertexC.Equals(a) || triangle.VertexC.Equals(b);

    /// <summary>
    /// Builds a triangle around the points' bounding box that reaches 20 times its larger side from
    /// the centre. For a 0 to 10 square, the corners are (-195, -5), (5, 205) and (205, -5).
    /// Coincident points use a size of 1, and every corner takes the mean Z.
    /// </summary>
    private static (TinPoint A, TinPoint B, TinPoint C) CreateSuperTriangle(IReadOnlyList<TinPoint> points)
    {
        var minX = points.Min(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxX = points.Max(p => p.X);
        var maxY = points.Max(p => p.Y);
        var delta = Math.Max(maxX - minX, maxY - minY);
        if (delta <= 0)
        {
            delta = 1;
        }

        var midX = (minX + maxX) / 2.0;
        var midY = (minY + maxY) / 2.0;
        var z = points.Average(p => p.Z);
        return (
            new TinPoint(midX - 20 * delta, midY - delta, z),
            new TinPoint(midX, midY + 20 * delta, z),
            new TinPoint(midX + 20 * delta, midY - delta, z));
    }

    private static string PositionKey(TinPoint point)
        => point.X.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture) + ":" +
           point.Y.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the monotone chain method, sorting by X then Y and building lower and upper chains. A
    /// cross product of zero or less pops a point, so collinear points are left out and the hull
    /// runs counter-clockwise. The last index of each chain repeats the first of the other and is
    /// removed.
    /// </summary>
    private static List<int> ConvexHullIds(IReadOnlyList<Vertex> vertices)
    {
        if (vertices.Count < 3)
        {
            return [];
        }

        var order = Enumerable.Range(0, vertices.Count)
            .OrderBy(i => vertices[i].X)
            .ThenBy(i => vertices[i].Y)
            .ToList();

        var lower = new List<int>();
        foreach (var id in order)
        {
            while (lower.Count >= 2 && Cross(vertices[lower[^2]], vertices[lower[^1]], vertices[id]) <= 0)
            {
                lower.RemoveAt(lower.Count - 1);
            }
            lower.Add(id);
        }

        var upper = new List<int>();
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var id = order[i];
            while (upper.Count >= 2 && Cross(vertices[upper[^2]], vertices[upper[^1]], vertices[id]) <= 0)
            {
                upper.RemoveAt(upper.Count - 1);
            }
            upper.Add(id);
        }

        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        return [.. lower.Concat(upper)];
    }

    /// <summary>
    /// The result is positive when a, b, c turn left, zero when they are collinear, and negative
    /// when they turn right.
    /// </summary>
    private static double Cross(Vertex a, Vertex b, Vertex c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
}
