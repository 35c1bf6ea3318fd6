// Stands in for the TriangleNet library (TriangleNet.Meshing.GenericMesher): only what the TIN code
// calls. The Delaunay work is handed on to NetTopologySuite.
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate;
using TriangleNet.Geometry;
using Polygon = TriangleNet.Geometry.Polygon;

namespace TriangleNet.Meshing;

/// <summary>
/// Triangulates a <see cref="Polygon"/>: vertices at the same X,Y collapse into the first one added;
/// segments become edges of the mesh (split where a vertex lies on them); with a boundary contour
/// the triangles outside the segments are dropped, and the triangles around each hole seed too.
/// </summary>
public class GenericMesher
{
    private static readonly GeometryFactory Factory = new();

    public Mesh Triangulate(Polygon polygon, ConstraintOptions options)
    {
        var builder = new MeshBuilder(polygon);
        // This stub reads only ConformingDelaunay and SegmentSplitting from the options. Convex is
        // ignored, so triangles outside the segments are dropped whenever the polygon has a
        // boundary, unlike TriangleNet, where Convex keeps the convex hull triangles.
        // SegmentSplitting 1 is treated like 0 here.
        return builder.Build((options?.ConformingDelaunay ?? false) && options.SegmentSplitting != 2);
    }

    private sealed class MeshBuilder
    {
        private readonly Polygon _polygon;
        private readonly List<Vertex> _nodes = [];
        private readonly Dictionary<(double X, double Y), int> _nodeIndex = [];
        private readonly List<(int A, int B)> _segments = [];
        private readonly HashSet<(int, int)> _constrained = [];
        private readonly List<int[]> _triangles = [];
        private readonly Dictionary<(int, int), int> _edgeOwner = [];
        private readonly List<int> _vertexTriangle = [];
        private int _nextId;
        private double _lengthTolerance;
        private double _areaTolerance;
        private double _circleTolerance;

        public MeshBuilder(Polygon polygon) => _polygon = polygon;

        public Mesh Build(bool conforming)
        {
            foreach (var vertex in _polygon.Points)
            {
                AddNode(vertex);
            }

            foreach (var segment in _polygon.Segments)
            {
                AddNode(segment.P0);
                AddNode(segment.P1);
            }

            if (_nodes.Count < 3)
            {
                return new Mesh([]);
            }

            _nextId = _nodes.Max(v => v.ID) + 1;
            var extent = Math.Max(
                _nodes.Max(v => v.X) - _nodes.Min(v => v.X),
                _nodes.Max(v => v.Y) - _nodes.Min(v => v.Y));
            extent = Math.Max(extent, 1e-9);
            _lengthTolerance = extent * 1e-10;
            _areaTolerance = extent * extent * 1e-14;
            _circleTolerance = extent * extent * extent * extent * 1e-14;

            CollectSegments();

            if (conforming && _segments.Count > 0)
            {
                BuildConforming();
            }
            else
            {
                BuildConstrained();
            }

            RemoveOutsideAndHoles();
            return new Mesh(_triangles
                .Where(t => t[0] >= 0)
                .Select(t => new Triangle(_nodes[t[0]], _nodes[t[1]], _nodes[t[2]]))
                .ToList());
        }

        private int AddNode(Vertex vertex)
        {
            if (_nodeIndex.TryGetValue((vertex.X, vertex.Y), out var index))
            {
                return index;
            }

            index = _nodes.Count;
            _nodes.Add(vertex);
            _nodeIndex[(vertex.X, vertex.Y)] = index;
            _vertexTriangle.Add(-1);
            return index;
        }

        private int Node(Vertex vertex) => _nodeIndex[(vertex.X, vertex.Y)];

        /// <summary>Drops zero-length and repeated segments and splits each at the vertices lying on it.</summary>
        private void CollectSegments()
        {
            var byX = Enumerable.Range(0, _nodes.Count).OrderBy(i => _nodes[i].X).ToArray();
            var xs = byX.Select(i => _nodes[i].X).ToArray();
            var seen = new HashSet<(int, int)>();

            foreach (var segment in _polygon.Segments)
            {
                var a = Node(segment.P0);
                var b = Node(segment.P1);
                if (a == b)
                {
                    continue;
                }

                var pa = _nodes[a];
                var pb = _nodes[b];
                var dx = pb.X - pa.X;
                var dy = pb.Y - pa.Y;
                var length2 = dx * dx + dy * dy;
                var onSegment = new List<(double T, int Node)> { (0, a), (1, b) };

                var low = Array.BinarySearch(xs, Math.Min(pa.X, pb.X) - _lengthTolerance);
                if (low < 0)
                {
                    low = ~low;
                }

                while (low > 0 && xs[low - 1] >= Math.Min(pa.X, pb.X) - _lengthTolerance)
                {
                    low--;
                }

                var maxX = Math.Max(pa.X, pb.X) + _lengthTolerance;
                for (var k = low; k < xs.Length && xs[k] <= maxX; k++)
                {
                    var n = byX[k];
                    if (n == a || n == b)
                    {
                        continue;
                    }

                    var t = ((_nodes[n].X - pa.X) * dx + (_nodes[n].Y - pa.Y) * dy) / length2;
                    if (t <= 0 || t >= 1)
                    {
                        continue;
                    }

                    var distance = Math.Abs(Orient(a, b, n)) / Math.Sqrt(length2);
                    if (distance <= _lengthTolerance)
                    {
                        onSegment.Add((t, n));
                    }
                }

                onSegment.Sort((l, r) => l.T.CompareTo(r.T));
                for (var i = 0; i < onSegment.Count - 1; i++)
                {
                    var u = onSegment[i].Node;
                    var v = onSegment[i + 1].Node;
                    if (seen.Add(Key(u, v)))
                    {
                        _segments.Add((u, v));
                    }
                }
            }
        }

        /// <summary>Constrained Delaunay: NetTopologySuite's Delaunay triangulation, then each segment recovered by edge flips.</summary>
        private void BuildConstrained()
        {
            var builder = new DelaunayTriangulationBuilder();
            builder.SetSites(_nodes.Select(v => new Coordinate(v.X, v.Y)).ToList());
            AddTriangles(builder.GetSubdivision().GetTriangleVertices(false).Select(t => (t[0].X, t[0].Y, t[1].X, t[1].Y, t[2].X, t[2].Y)));

            var pending = new Stack<(int, int)>(_segments.AsEnumerable().Reverse());
            var guard = 0;
            while (pending.Count > 0)
            {
                if (++guard > 16 * (_segments.Count + _nodes.Count) + 1000)
                {
                    throw new InvalidOperationException("Segment recovery did not finish.");
                }

                var (a, b) = pending.Pop();
                foreach (var part in RecoverSegment(a, b))
                {
                    pending.Push(part);
                }
            }
        }

        /// <summary>Conforming Delaunay by NetTopologySuite; the vertices it inserts get new ids.</summary>
        private void BuildConforming()
        {
            var builder = new ConformingDelaunayTriangulationBuilder();
            builder.SetSites(Factory.CreateMultiPointFromCoords(_nodes.Select(v => new Coordinate(v.X, v.Y)).ToArray()));
            builder.Constraints = Factory.CreateMultiLineString(_segments
                .Select(s => Factory.CreateLineString([
                    new Coordinate(_nodes[s.A].X, _nodes[s.A].Y),
                    new Coordinate(_nodes[s.B].X, _nodes[s.B].Y)]))
                .ToArray());
            var firstInserted = _nodes.Count;
            AddTriangles(builder.GetSubdivision().GetTriangleVertices(false).Select(t => (t[0].X, t[0].Y, t[1].X, t[1].Y, t[2].X, t[2].Y)));

            // A segment is kept as the chain of its end points and the inserted vertices on it.
            foreach (var (a, b) in _segments)
            {
                var pa = _nodes[a];
                var pb = _nodes[b];
                var dx = pb.X - pa.X;
                var dy = pb.Y - pa.Y;
                var length2 = dx * dx + dy * dy;
                var chain = new List<(double T, int Node)> { (0, a), (1, b) };
                for (var n = firstInserted; n < _nodes.Count; n++)
                {
                    var t = ((_nodes[n].X - pa.X) * dx + (_nodes[n].Y - pa.Y) * dy) / length2;
                    if (t > 0 && t < 1 && Math.Abs(Orient(a, b, n)) / Math.Sqrt(length2) <= Math.Max(_lengthTolerance, Math.Sqrt(length2) * 1e-9))
                    {
                        chain.Add((t, n));
                    }
                }

                chain.Sort((l, r) => l.T.CompareTo(r.T));
                for (var i = 0; i < chain.Count - 1; i++)
                {
                    _constrained.Add(Key(chain[i].Node, chain[i + 1].Node));
                }
            }
        }

        private void AddTriangles(IEnumerable<(double X0, double Y0, double X1, double Y1, double X2, double Y2)> triangles)
        {
            foreach (var (x0, y0, x1, y1, x2, y2) in triangles)
            {
                var a = NodeAt(x0, y0);
                var b = NodeAt(x1, y1);
                var c = NodeAt(x2, y2);
                var orientation = Orient(a, b, c);
                if (orientation == 0)
                {
                    continue;
                }

                if (orientation < 0)
                {
                    (b, c) = (c, b);
                }

                var index = _triangles.Count;
                _triangles.Add([a, b, c]);
                Register(index);
            }
        }

        private int NodeAt(double x, double y)
        {
            if (_nodeIndex.TryGetValue((x, y), out var index))
            {
                return index;
            }

            return AddNode(new Vertex(x, y, _nextId++));
        }

        private void Register(int triangle)
        {
            var t = _triangles[triangle];
            for (var i = 0; i < 3; i++)
            {
                _edgeOwner[(t[i], t[(i + 1) % 3])] = triangle;
                _vertexTriangle[t[i]] = triangle;
            }
        }

        private void Unregister(int triangle)
        {
            var t = _triangles[triangle];
            for (var i = 0; i < 3; i++)
            {
                _edgeOwner.Remove((t[i], t[(i + 1) % 3]));
            }
        }

        /// <summary>
        /// Makes a-b an edge of the mesh by flipping the edges that cross it, then flips the new
        /// edges back towards Delaunay. When a vertex lies on a-b, or a-b crosses another segment
        /// (a vertex is inserted at the crossing), the parts left to recover are returned.
        /// </summary>
        private IEnumerable<(int, int)> RecoverSegment(int a, int b)
        {
            if (_edgeOwner.ContainsKey((a, b)) || _edgeOwner.ContainsKey((b, a)))
            {
                _constrained.Add(Key(a, b));
                return [];
            }

            // Walk from a towards b, collecting the crossed edges (p on the right, q on the left).
            var crossing = new List<(int P, int Q)>();
            int p = -1, q = -1;
            foreach (var t in TrianglesAround(a))
            {
                var tri = _triangles[t];
                var i = Array.IndexOf(tri, a);
                var tp = tri[(i + 1) % 3];
                var tq = tri[(i + 2) % 3];
                if (IsOnSegment(a, b, tp))
                {
                    return [(a, tp), (tp, b)];
                }

                if (IsOnSegment(a, b, tq))
                {
                    return [(a, tq), (tq, b)];
                }

                if (Orient(a, b, tp) < 0 && Orient(a, b, tq) > 0)
                {
                    p = tp;
                    q = tq;
                    break;
                }
            }

            if (p < 0)
            {
                throw new InvalidOperationException("Segment end point is not in the mesh.");
            }

            while (true)
            {
                if (_constrained.Contains(Key(p, q)))
                {
                    var x = SplitEdgeAtCrossing(p, q, a, b);
                    return [(a, x), (x, b)];
                }

                crossing.Add((p, q));
                var next = _triangles[_edgeOwner[(q, p)]];
                var r = Third(next, q, p);
                if (r == b)
                {
                    break;
                }

                if (IsOnSegment(a, b, r))
                {
                    return [(a, r), (r, b)];
                }

                if (Orient(a, b, r) < 0)
                {
                    p = r;
                }
                else
                {
                    q = r;
                }
            }

            var queue = new Queue<(int, int)>(crossing);
            var created = new List<(int, int)>();
            var guard = 0;
            while (queue.Count > 0)
            {
                if (++guard > 64 * crossing.Count * crossing.Count + 1000)
                {
                    throw new InvalidOperationException("Segment recovery did not finish.");
                }

                var (u, v) = queue.Dequeue();
                var c = Third(_triangles[_edgeOwner[(u, v)]], u, v);
                var d = Third(_triangles[_edgeOwner[(v, u)]], v, u);
                if (Orient(c, d, u) * Orient(c, d, v) >= 0)
                {
                    queue.Enqueue((u, v));
                    continue;
                }

                Flip(u, v);
                if (Orient(a, b, c) * Orient(a, b, d) < 0 && Orient(c, d, a) * Orient(c, d, b) < 0)
                {
                    queue.Enqueue((c, d));
                }
                else
                {
                    created.Add((c, d));
                }
            }

            _constrained.Add(Key(a, b));

            // Lawson flips on the new edges restore the Delaunay property away from the segments.
            var changed = true;
            var rounds = 0;
            while (changed && rounds++ < 1000)
            {
                changed = false;
                for (var i = 0; i < created.Count; i++)
                {
                    var (u, v) = created[i];
                    if (_constrained.Contains(Key(u, v)) ||
                        !_edgeOwner.TryGetValue((u, v), out var t1) ||
                        !_edgeOwner.TryGetValue((v, u), out var t2))
                    {
                        continue;
                    }

                    var c = Third(_triangles[t1], u, v);
                    var d = Third(_triangles[t2], v, u);
                    if (InCircle(u, v, c, d) > _circleTolerance &&
                        Orient(c, d, u) * Orient(c, d, v) < 0)
                    {
                        Flip(u, v);
                        created[i] = (c, d);
                        changed = true;
                    }
                }
            }

            return [];
        }

        private bool IsOnSegment(int a, int b, int n)
        {
            var pa = _nodes[a];
            var pb = _nodes[b];
            var dx = pb.X - pa.X;
            var dy = pb.Y - pa.Y;
            var length2 = dx * dx + dy * dy;
            var t = ((_nodes[n].X - pa.X) * dx + (_nodes[n].Y - pa.Y) * dy) / length2;
            return t > 0 && t < 1 && Math.Abs(Orient(a, b, n)) / Math.Sqrt(length2) <= _lengthTolerance;
        }

        /// <summary>Inserts a vertex where segment a-b crosses the constrained edge p-q and splits p-q there.</summary>
        private int SplitEdgeAtCrossing(int p, int q, int a, int b)
        {
            var o1 = Orient(a, b, p);
            var o2 = Orient(a, b, q);
            var s = o1 / (o1 - o2);
            var x = AddNode(new Vertex(
                _nodes[p].X + s * (_nodes[q].X - _nodes[p].X),
                _nodes[p].Y + s * (_nodes[q].Y - _nodes[p].Y),
                _nextId++));

            var t1 = _edgeOwner[(p, q)];
            var t2 = _edgeOwner[(q, p)];
            var c = Third(_triangles[t1], p, q);
            var d = Third(_triangles[t2], q, p);
            Unregister(t1);
            Unregister(t2);
            _triangles[t1] = [p, x, c];
            _triangles[t2] = [q, x, d];
            Register(t1);
            Register(t2);
            _triangles.Add([x, q, c]);
            Register(_triangles.Count - 1);
            _triangles.Add([x, p, d]);
            Register(_triangles.Count - 1);

            _constrained.Remove(Key(p, q));
            _constrained.Add(Key(p, x));
            _constrained.Add(Key(x, q));
            return x;
        }

        /// <summary>Replaces edge u-v, shared by (u,v,c) and (v,u,d), with c-d.</summary>
        private void Flip(int u, int v)
        {
            var t1 = _edgeOwner[(u, v)];
            var t2 = _edgeOwner[(v, u)];
            var c = Third(_triangles[t1], u, v);
            var d = Third(_triangles[t2], v, u);
            Unregister(t1);
            Unregister(t2);
            _triangles[t1] = [u, d, c];
            _triangles[t2] = [d, v, c];
            Register(t1);
            Register(t2);
        }

        private static int Third(int[] triangle, int u, int v)
        {
            foreach (var n in triangle)
            {
                if (n != u && n != v)
                {
                    return n;
                }
            }

            throw new InvalidOperationException("Degenerate triangle.");
        }

        private IEnumerable<int> TrianglesAround(int vertex)
        {
            var start = _vertexTriangle[vertex];
            if (start < 0)
            {
                yield break;
            }

            // Counter-clockwise first, then clockwise from the start when the hull is reached.
            var t = start;
            while (true)
            {
                yield return t;
                var tri = _triangles[t];
                var i = Array.IndexOf(tri, vertex);
                if (!_edgeOwner.TryGetValue((vertex, tri[(i + 2) % 3]), out t))
                {
                    break;
                }

                if (t == start)
                {
                    yield break;
                }
            }

            t = start;
            while (true)
            {
                var tri = _triangles[t];
                var i = Array.IndexOf(tri, vertex);
                if (!_edgeOwner.TryGetValue((tri[(i + 1) % 3], vertex), out t) || t == start)
                {
                    yield break;
                }

                yield return t;
            }
        }

        /// <summary>
        /// With a boundary contour, removes the triangles reached from the hull without crossing a
        /// segment; removes the triangles reached from each hole seed the same way.
        /// </summary>
        private void RemoveOutsideAndHoles()
        {
            var removed = new bool[_triangles.Count];
            var stack = new Stack<int>();
            if (_polygon.HasBoundary)
            {
                for (var t = 0; t < _triangles.Count; t++)
                {
                    var tri = _triangles[t];
                    for (var i = 0; i < 3; i++)
                    {
                        var u = tri[i];
                        var v = tri[(i + 1) % 3];
                        if (!_edgeOwner.ContainsKey((v, u)) && !_constrained.Contains(Key(u, v)))
                        {
                            stack.Push(t);
                        }
                    }
                }
            }

            foreach (var (x, y) in _polygon.Holes)
            {
                for (var t = 0; t < _triangles.Count; t++)
                {
                    if (Contains(_triangles[t], x, y))
                    {
                        stack.Push(t);
                        break;
                    }
                }
            }

            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (removed[t])
                {
                    continue;
                }

                removed[t] = true;
                var tri = _triangles[t];
                for (var i = 0; i < 3; i++)
                {
                    var u = tri[i];
                    var v = tri[(i + 1) % 3];
                    if (!_constrained.Contains(Key(u, v)) && _edgeOwner.TryGetValue((v, u), out var neighbour))
                    {
                        stack.Push(neighbour);
                    }
                }
            }

            for (var t = 0; t < _triangles.Count; t++)
            {
                if (removed[t])
                {
                    _triangles[t] = [-1, -1, -1];
                }
            }
        }

        private bool Contains(int[] triangle, double x, double y)
        {
            for (var i = 0; i < 3; i++)
            {
                var p = _nodes[triangle[i]];
                var q = _nodes[triangle[(i + 1) % 3]];
                if ((q.X - p.X) * (y - p.Y) - (q.Y - p.Y) * (x - p.X) < 0)
                {
                    return false;
                }
            }

            return true;
        }

        private double Orient(int a, int b, int c)
        {
            var pa = _nodes[a];
            var pb = _nodes[b];
            var pc = _nodes[c];
            var value = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
            return Math.Abs(value) <= _areaTolerance ? 0 : value;
        }

        /// <summary>Positive when d lies inside the circumcircle of the counter-clockwise triangle (a, b, c).</summary>
        private double InCircle(int a, int b, int c, int d)
        {
            var pd = _nodes[d];
            var adx = _nodes[a].X - pd.X;
            var ady = _nodes[a].Y - pd.Y;
            var bdx = _nodes[b].X - pd.X;
            var bdy = _nodes[b].Y - pd.Y;
            var cdx = _nodes[c].X - pd.X;
            var cdy = _nodes[c].Y - pd.Y;
            return (adx * adx + ady * ady) * (bdx * cdy - cdx * bdy) -
                   (bdx * bdx + bdy * bdy) * (adx * cdy - cdx * ady) +
                   (cdx * cdx + cdy * cdy) * (adx * bdy - bdx * ady);
        }

        private static (int, int) Key(int u, int v) => u < v ? (u, v) : (v, u);
    }
}
