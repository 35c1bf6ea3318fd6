/*
 * Edits the triangle list of one TIN surface and can undo those edits. The edits are flipping a
 * shared edge, deleting triangles found from a picked edge, a point, an edge length, a line or a
 * polygon, and inserting a constrained edge by re-triangulating the triangles it crosses. An edit
 * looks up edges and triangle indices in the cached spatial index and checks its input before it
 * changes any triangles. An edit that changes triangles first pushes one TinEditUndoSnapshot, then
 * changes Surface.Triangles, then calls InvalidateAfterTriangleTopologyChange. That call purges
 * degenerate triangles, rebuilds the index and rewrites XData. Deleted edges are kept as
 * ';'-joined keys in the surface metadata, and deletedEdgeCount is recomputed from those keys plus
 * the edges hidden by triangle visibility flags.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Terrain;

public sealed class TinMeshEditingService
{
    /// <summary>
    /// Per-axis tolerance used by ArePointsNear, ArePointsNear2D and edge matching. Two points
    /// whose X, Y (and Z, for the 3D check) each differ by at most 1e-6 count as the same point.
    /// </summary>
    private const double PointTolerance = 1e-6;
    /// <summary>
    /// Metadata entry that holds the deleted-edge keys joined by ';'. MarkEdgeDeleted writes it,
    /// and GetDeletedEdgeKeys parses it back.
    /// </summary>
    private const string DeletedEdgesMetadataKey = "DeletedEdgeKeys";

    private readonly ScTinSurface surfaceEntity;
    /// <summary>
    /// Undo is last-in, first-out. Each triangle-changing edit pushes exactly one snapshot, and
    /// Undo pops and restores the most recent one.
    /// </summary>
    private readonly Stack<TinEditUndoSnapshot> undoStack = [];
    private readonly TriangulationService triangulationService = new();
    /// <summary>
    /// Set from metadata and triangle flags in the constructor and in Undo. Deletions increase it
    /// only for keys that MarkEdgeDeleted reports as new.
    /// </summary>
    private int deletedEdgeCount;

    /// <summary>
    /// Takes the count from the surface's current state, so a surface loaded with deleted-edge
    /// records or hidden edges reports them at once.
    /// </summary>
    public TinMeshEditingService(ScTinSurface surfaceEntity)
    {
        this.surfaceEntity = surfaceEntity;
        deletedEdgeCount = GetDeletedEdgeCount(surfaceEntity.Surface);
    }

    public ScTinSurface SurfaceEntity => surfaceEntity;

    public bool CanUndo => undoStack.Count > 0;

    public int TriangleCount => surfaceEntity.Surface.Triangles.Count;

    public int DeletedEdgeCount => deletedEdgeCount;

    /// <summary>
    /// Replaces the diagonal shared by two triangles with the diagonal joining their opposite
    /// apexes. For example, with edge (0,0)-(2,2) and apexes (2,0) and (0,2), both cross-product
    /// pairs below give -16, so the flip goes ahead and yields triangles (0,0),(2,0),(0,2) and
    /// (2,2),(2,0),(0,2).
    /// </summary>
    public TinEditResult FlipEdgeAt(ScPoint point, double edgeTolerance)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        var index = GetSpatialIndex();
        if (!index.TryFindNearestEdge(point, edgeTolerance, true, out var hit))
        {
            return TinEditResult.Fail("No unconstrained TIN triangle edge found at picked point.");
        }

        var triangleIndices = index.GetEdgeTriangles(hit.Edge);
        // A boundary edge belongs to only one triangle, so it has no quadrilateral to flip within.
        // Any count other than two is rejected.
        if (triangleIndices.Length != 2)
        {
            return TinEditResult.Fail("Select a shared unconstrained edge between two TIN triangles.");
        }

        var first = surfaceEntity.Surface.Triangles[triangleIndices[0]];
        var second = surfaceEntity.Surface.Triangles[triangleIndices[1]];
        // GetOppositeApex returns null when every vertex lies on the edge's endpoints, that is,
        // for a collapsed triangle.
        var firstApex = GetOppositeApex(first, hit.Edge);
        var secondApex = GetOppositeApex(second, hit.Edge);
        if (firstApex is null || secondApex is null)
        {
            return TinEditResult.Fail("Unable to swap the selected edge without creating zero-area triangles.");
        }

        // The two new triangles share the apex-to-apex diagonal. Each keeps one endpoint of the
        // old edge.
        var newFirst = new TinTriangle(hit.Edge.Start, firstApex.Value, secondApex.Value);
        var newSecond = new TinTriangle(hit.Edge.End, firstApex.Value, secondApex.Value);
        // A non-convex quadrilateral gives overlapping or near-zero triangles here, so the new
        // diagonal must strictly cross the old edge. Checking before
        // the undo push keeps the mesh and the history unchanged on failure.
        if (!IsUsableTriangle(newFirst) || !IsUsableTriangle(newSecond)
            || Cross(firstApex.Value, secondApex.Value, hit.Edge.Start) * Cross(firstApex.Value, secondApex.Value, hit.Edge.End) >= 0
            || Cross(hit.Edge.Start, hit.Edge.End, firstApex.Value) * Cross(hit.Edge.Start, hit.Edge.End, secondApex.Value) >= 0)
        {
            return TinEditResult.Fail("Unable to swap the selected edge without creating zero-area triangles.");
        }

        // The overwrite snapshot keeps both original triangles at their indices, so Undo can put
        // them back into the same two slots.
        undoStack.Push(TinEditUndoSnapshot.CreateOverwrite(
        [
            new IndexedTriangleSnapshot(triangleIndices[0], first),
            new IndexedTriangleSnapshot(triangleIndices[1], second)
        ]));

        // The triangles are written in place, so every other triangle keeps its index.
        var triangles = surfaceEntity.Surface.Triangles;
        triangles[triangleIndices[0]] = newFirst;
        triangles[triangleIndices[1]] = newSecond;

        InvalidateAfterTriangleTopologyChange();
        return TinEditResult.Ok("Deleted the shared TIN triangle edge and swapped the two affected triangles.");
    }

    /// <summary>
    /// Removes every triangle that uses the picked edge, one triangle on a boundary or two inside
    /// the mesh, and records the edge key in metadata.
    /// </summary>
    public TinEditResult DeleteEdgeTriangles(ScPoint point, double edgeTolerance)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        var index = GetSpatialIndex();
        if (!index.TryFindNearestEdge(point, edgeTolerance, true, out var hit))
        {
            return TinEditResult.Fail("No unconstrained TIN triangle edge found at picked point.");
        }

        var triangleIndices = index.GetEdgeTriangles(hit.Edge);
        if (triangleIndices.Length == 0)
        {
            return TinEditResult.Fail("The picked TIN edge is not used by any triangle.");
        }

        var removedTriangles = new List<IndexedTriangleSnapshot>();
        for (var i = 0; i < triangleIndices.Length; i++)
        {
            var triangleIndex = triangleIndices[i];
            removedTriangles.Add(new IndexedTriangleSnapshot(triangleIndex, surfaceEntity.Surface.Triangles[triangleIndex]));
        }

        // The metadata copy is taken before MarkEdgeDeleted, so Undo also drops the new
        // deleted-edge record.
        undoStack.Push(TinEditUndoSnapshot.CreateRemoval(removedTriangles, CreateMetadataCopy()));
        // A repeated delete of an already-recorded key still removes triangles but leaves the
        // count unchanged.
        if (MarkEdgeDeleted(hit.Edge))
        {
            deletedEdgeCount++;
        }

        // Indices are removed from highest to lowest so that earlier positions stay valid. For
        // example, [7,3] is sorted to [3,7], then 7 is removed before 3.
        Array.Sort(triangleIndices);
        for (var i = triangleIndices.Length - 1; i >= 0; i--)
        {
            surfaceEntity.Surface.Triangles.RemoveAt(triangleIndices[i]);
        }

        InvalidateAfterTriangleTopologyChange();
        return TinEditResult.Ok($"Deleted TIN edge. Deleted records: {DeletedEdgeCount}");
    }

    /// <summary>
    /// Collects every indexed edge strictly longer than maximumLength and passes them to
    /// DeleteEdges as one undoable step.
    /// </summary>
    public TinEditResult DeleteEdgesLongerThan(double maximumLength)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        // Rejects zero and negative limits, which would otherwise select every edge.
        if (maximumLength <= 0)
        {
            return TinEditResult.Fail("Maximum TIN edge length must be greater than zero.");
        }

        var index = GetSpatialIndex();
        var edgesToDelete = new List<TinEdge>();
        foreach (var entry in index.Edges)
        {
            if (entry.Edge.Length > maximumLength)
            {
                edgesToDelete.Add(entry.Edge);
            }
        }

        if (edgesToDelete.Count == 0)
        {
            return TinEditResult.Fail(
                $"No visible TIN edges are longer than {maximumLength:R}.");
        }

        var result = DeleteEdges(edgesToDelete, "Delete long TIN edges");
        return TinEditResult.Ok(
            $"Deleted {result.EdgeCount} edge(s) and removed {result.TriangleCount} triangle(s). Deleted edge records: {DeletedEdgeCount}. Triangles: {TriangleCount}");
    }

    /// <summary>
    /// Deletes every indexed edge that the picked line touches or crosses in plan view. Z is set to
    /// 0 because SegmentsIntersect reads only X and Y.
    /// </summary>
    public TinEditResult DeleteEdgesCrossingSegment(ScPoint start, ScPoint end)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        var segmentStart = new TinPoint(start.PreciseX, start.PreciseY, 0);
        var segmentEnd = new TinPoint(end.PreciseX, end.PreciseY, 0);
        // Two points closer than PointTolerance on both axes give a zero-length line, which cannot
        // define a crossing.
        if (ArePointsNear2D(segmentStart, segmentEnd))
        {
            return TinEditResult.Fail("Delete Along Line needs two distinct points.");
        }

        var index = GetSpatialIndex();
        var edgesToDelete = new List<TinEdge>();
        foreach (var entry in index.Edges)
        {
            if (EdgeCrossesSegment(segmentStart, segmentEnd, entry.Edge.Start, entry.Edge.End))
            {
                edgesToDelete.Add(entry.Edge);
            }
        }

        if (edgesToDelete.Count == 0)
        {
            return TinEditResult.Fail("No visible TIN edges intersect the delete-along line.");
        }

        var result = DeleteEdges(edgesToDelete, "Delete TIN edges along line");
        return TinEditResult.Ok(
            $"Deleted {result.EdgeCount} edge(s) and removed {result.TriangleCount} triangle(s). Deleted edge records: {DeletedEdgeCount}. Triangles: {TriangleCount}");
    }

    /// <summary>
    /// When deleteIntersectedEdges is true, an edge is deleted if either endpoint is inside the
    /// polygon or the edge touches its boundary. Otherwise an edge is deleted when its midpoint is
    /// outside the polygon, so only the edges inside it remain.
    /// </summary>
    public TinEditResult DeleteEdgesInPolygon(IReadOnlyList<ScPoint> polygon, bool deleteIntersectedEdges)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        // The polygon is treated as closed: PolygonIntersectsSegment wraps from the last vertex
        // back to the first.
        if (polygon.Count < 3)
        {
            return TinEditResult.Fail("Select a closed polygon with at least three points.");
        }

        var index = GetSpatialIndex();
        var edgesToDelete = new List<TinEdge>();
        foreach (var entry in index.Edges)
        {
            var startInside = IsPointInsidePolygon(entry.Edge.Start, polygon);
            var endInside = IsPointInsidePolygon(entry.Edge.End, polygon);
            var crosses = PolygonIntersectsSegment(polygon, entry.Edge.Start, entry.Edge.End);
            var shouldDelete = deleteIntersectedEdges
                ? startInside || endInside || crosses
                : !IsPointInsidePolygon(new TinPoint(
                    (entry.Edge.Start.X + entry.Edge.End.X) / 2d,
                    (entry.Edge.Start.Y + entry.Edge.End.Y) / 2d,
                    0), polygon);

            if (shouldDelete)
            {
                edgesToDelete.Add(entry.Edge);
            }
        }

        if (edgesToDelete.Count == 0)
        {
            return TinEditResult.Fail(deleteIntersectedEdges
                ? "No visible TIN edges intersect the delete-edges-in-polygon."
                : "No visible TIN triangles are fully inside delete-edges-outside-polygon.");
        }

        var result = DeleteEdges(edgesToDelete, "Delete TIN polygon intersections");
        return TinEditResult.Ok(
            $"Deleted {result.EdgeCount} edge(s) and removed {result.TriangleCount} triangle(s). Deleted edge records: {DeletedEdgeCount}. Triangles: {TriangleCount}");
    }

    public TinEditResult DeleteTriangleAt(ScPoint point)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        // A negative index means no triangle was found under the point.
        var triangleIndex = GetSpatialIndex().FindTriangleIndex(point);
        if (triangleIndex < 0)
        {
            return TinEditResult.Fail("TIN delete-triangles-in-polygon requires a picked point inside a triangle.");
        }

        // No metadata is saved here because removing a single triangle records no deleted edge.
        undoStack.Push(TinEditUndoSnapshot.CreateRemoval(
        [
            new IndexedTriangleSnapshot(triangleIndex, surfaceEntity.Surface.Triangles[triangleIndex])
        ]));
        surfaceEntity.Surface.Triangles.RemoveAt(triangleIndex);
        InvalidateAfterTriangleTopologyChange();
        return TinEditResult.Ok($"Deleted TIN triangle under point. Triangles: {TriangleCount}");
    }

    /// <summary>
    /// Forces the segment start-end into the mesh. It collects the vertices of every triangle the
    /// segment crosses plus both endpoints, re-triangulates them with the segment as a breakline,
    /// and keeps only new triangles whose centroid lies in an old crossed triangle. It then swaps
    /// those new triangles in for the old ones.
    /// </summary>
    public TinEditResult InsertBreakline(TinPoint start, TinPoint end)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        // Uses the 3D comparison, so two points at the same XY but different elevations count as
        // distinct.
        if (ArePointsNear(start, end))
        {
            return TinEditResult.Fail("Insert TIN edge needs two distinct points.");
        }

        var edge = new TinEdge(start, end);
        var index = GetSpatialIndex();
        // An edge that already exists needs no re-triangulation.
        if (index.ContainsEdge(edge))
        {
            return TinEditResult.Fail("The selected edge already exists in the TIN mesh.");
        }

        var triangles = surfaceEntity.Surface.Triangles;
        var overlappingIndices = index.FindTrianglesCrossing(edge);
        if (overlappingIndices.Count == 0)
        {
            return TinEditResult.Fail("Insert TIN edge must pass through at least one existing triangle.");
        }

        var overlappingTriangles = new List<TinTriangle>(overlappingIndices.Count);
        var cavityPoints = new List<TinPoint>();
        // The comparer merges vertices within PointTolerance, so a vertex shared by several
        // crossed triangles enters the cavity once.
        var cavityPointSet = new HashSet<TinPoint>(TinPointEqualityComparer.Instance);
        foreach (var overlappingIndex in overlappingIndices)
        {
            var triangle = triangles[overlappingIndex];
            overlappingTriangles.Add(triangle);
            AddUniquePoint(triangle.VertexA, cavityPoints, cavityPointSet);
            AddUniquePoint(triangle.VertexB, cavityPoints, cavityPointSet);
            AddUniquePoint(triangle.VertexC, cavityPoints, cavityPointSet);
        }

        AddUniquePoint(start, cavityPoints, cavityPointSet);
        AddUniquePoint(end, cavityPoints, cavityPointSet);
        // Fewer than three distinct points cannot form a single triangle.
        if (cavityPoints.Count < 3)
        {
            return TinEditResult.Fail("Insert TIN edge does not have enough nearby boundary points.");
        }

        var constraint = new TinBreakline
        {
            Name = "Interactive inserted edge",
            Vertices = [start, end],
            IsClosed = false,
            LayerName = surfaceEntity.Surface.LayerName
        };

        var replacementTriangles = triangulationService.Triangulate(cavityPoints, [constraint], true, default);
        // Iterates backwards so that RemoveAt does not skip the next entry. A triangle is
        // discarded when its centroid falls outside every original crossed triangle, because
        // triangulating the collected points can fill concave gaps beyond the cavity.
        for (var i = replacementTriangles.Count - 1; i >= 0; i--)
        {
            var centroid = replacementTriangles[i].Centroid;
            var insideExistingCavity = false;
            for (var j = 0; j < overlappingTriangles.Count; j++)
            {
                if (overlappingTriangles[j].ContainsXY(centroid.X, centroid.Y, 1e-8))
                {
                    insideExistingCavity = true;
                    break;
                }
            }

            if (!insideExistingCavity)
            {
                replacementTriangles.RemoveAt(i);
            }
        }

        // The insert is rejected if filtering removed every triangle or the constraint edge did
        // not survive, so the mesh never changes without gaining the requested edge.
        if (replacementTriangles.Count == 0 || !ContainsEdge(replacementTriangles, edge))
        {
            return TinEditResult.Fail("Insert TIN edge does not have enough nearby boundary points.");
        }

        for (var i = 0; i < replacementTriangles.Count; i++)
        {
            if (!IsUsableTriangle(replacementTriangles[i]))
            {
                return TinEditResult.Fail("Insert TIN edge generated invalid cavity triangles and was not applied.");
            }
        }

        // Keeps each removed triangle with its original index for the replacement undo.
        var removedTriangles = new List<IndexedTriangleSnapshot>(overlappingIndices.Count);
        for (var i = 0; i < overlappingIndices.Count; i++)
        {
            removedTriangles.Add(new IndexedTriangleSnapshot(overlappingIndices[i], triangles[overlappingIndices[i]]));
        }

        // Builds a new list of the untouched triangles in their original order. The replacement
        // triangles are then added at the end, starting at retainedTriangles.Count.
        var retainedTriangles = new List<TinTriangle>();
        var removalSet = new HashSet<int>(overlappingIndices);
        for (var i = 0; i < triangles.Count; i++)
        {
            if (!removalSet.Contains(i))
            {
                retainedTriangles.Add(triangles[i]);
            }
        }

        // Undo removes AddedCount triangles from AddedStartIndex, then reinserts the old triangles
        // in ascending index order. For example, with five triangles, removing indices 1 and 3
        // leaves [0,2,4] and two new triangles at indices 3 and 4. Undo cuts them, then inserting
        // at 1 and at 3 rebuilds [0,1,2,3,4].
        undoStack.Push(TinEditUndoSnapshot.CreateReplacement(
            removedTriangles,
            retainedTriangles.Count,
            replacementTriangles.Count));

        retainedTriangles.AddRange(replacementTriangles);
        surfaceEntity.Surface.Triangles = retainedTriangles;
        InvalidateAfterTriangleTopologyChange();
        return TinEditResult.Ok("Inserted TIN edge by constrained cavity re-triangulation.");
    }

    public bool TryFindNearestVertex(ScPoint point, double edgeTolerance, out TinPoint hitPoint)
    {
        return GetSpatialIndex().TryFindNearestVertex(point, edgeTolerance, out hitPoint);
    }

    /// <summary>
    /// Returns a failure and leaves the surface untouched when the history is empty.
    /// </summary>
    public TinEditResult Undo()
    {
        if (undoStack.Count == 0)
        {
            return TinEditResult.Fail("No TIN edit undo history is available.");
        }

        TinPerformanceDiagnostics.GetTimestamp();
        undoStack.Pop().Restore(surfaceEntity.Surface);
        // The count is recomputed rather than decremented, because a restored snapshot may bring
        // back earlier metadata and triangles with hidden-edge flags.
        deletedEdgeCount = GetDeletedEdgeCount(surfaceEntity.Surface);
        InvalidateAfterTriangleTopologyChange();
        return TinEditResult.Ok($"Restored TIN edit snapshot. Triangles: {TriangleCount}");
    }

    /// <summary>
    /// Every edit reads the index for this entity from TinSurfaceSpatialIndexCache.
    /// InvalidateAfterTriangleTopologyChange rebuilds it after each change, so the next lookup sees
    /// the current triangles.
    /// </summary>
    private TinSurfaceSpatialIndex GetSpatialIndex()
    {
        return TinSurfaceSpatialIndexCache.GetSpatialIndex(surfaceEntity);
    }

    /// <summary>
    /// Runs after every edit and undo. Unusable triangles are purged first so that the rebuilt
    /// index and its adjacency links never include them. The contour cache is then cleared, the
    /// surface and entity are marked changed, and XData is rebuilt from the final triangle list.
    /// </summary>
    private void InvalidateAfterTriangleTopologyChange()
    {
        var surface = surfaceEntity.Surface;
        for (var i = surface.Triangles.Count - 1; i >= 0; i--)
        {
            if (!IsUsableTriangle(surface.Triangles[i]))
            {
                surface.Triangles.RemoveAt(i);
            }
        }

        surface.ContourCache.Clear();
        surface.IsDirty = true;
        surfaceEntity.MarkSurfaceEdited();
        TinSurfaceSpatialIndexCache.Rebuild(surfaceEntity).LinkAdjacentTriangles(surface.Triangles);
        surfaceEntity.SetXData(TinSurfaceService.BuildXData(surfaceEntity.Surface));
    }

    private bool TryFindEdgeNear(ScPoint point, double tolerance, bool requireUnconstrain, out TinEdgeHit hit)
    {
        hit = default;
        var bestDistance = double.MaxValue;
        var seenEdgeKeys = new HashSet<string>();
        for (var t = 0; t < surfaceEntity.Surface.Triangles.Count; t++)
        {
            foreach (var (edge, isVisible) in EnumerateTriangleIdentityBoundaryEdges(surfaceEntity.Surface.Triangles[t]))
            {
                if (requireUnconstrain && !isVisible)
                {
                    continue;
                }

                if (!seenEdgeKeys.Add(edge.ToKey(6)))
                {
                    continue;
                }

                var distance = DistancePointToSegment(point, edge.Start, edge.End);
                if (distance > tolerance || distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                hit = new TinEdgeHit(edge, t, distance);
            }
        }

        return bestDistance < double.MaxValue;
    }

    private List<int> FindEdgeTriangleIndices(TinEdge edge)
    {
        var indices = new List<int>();
        for (var i = 0; i < surfaceEntity.Surface.Triangles.Count; i++)
        {
            if (TriangleContainsEdge(surfaceEntity.Surface.Triangles[i], edge))
            {
                indices.Add(i);
            }
        }

        return indices;
    }

    private int FindFirstTriangleContaining(ScPoint point)
    {
        for (var i = 0; i < surfaceEntity.Surface.Triangles.Count; i++)
        {
            if (surfaceEntity.Surface.Triangles[i].ContainsXY(point.PreciseX, point.PreciseY, -1e-8))
            {
                return i;
            }
        }

        return -1;
    }

    private bool ContainsEdge(TinEdge edge)
    {
        return surfaceEntity.Surface.Triangles.Any(triangle => TriangleContainsEdge(triangle, edge));
    }

    /// <summary>
    /// Parses the current keys, adds this edge's key, and writes the whole set back. It returns
    /// false and leaves the metadata alone when the key is already recorded.
    /// </summary>
    private bool MarkEdgeDeleted(TinEdge edge)
    {
        var keys = GetDeletedEdgeKeys(surfaceEntity.Surface);
        if (!keys.Add(edge.ToKey(6)))
        {
            return false;
        }

        surfaceEntity.Surface.Metadata[DeletedEdgesMetadataKey] = string.Join(";", keys);
        return true;
    }

    /// <summary>
    /// Shared by the length, line and polygon deletes. Every edge is marked and its triangles
    /// gathered before anything is removed, so all indices refer to the unchanged list. The HashSet
    /// keeps a triangle shared by two selected edges from being removed twice.
    /// </summary>
    private TinBulkDeleteResult DeleteEdges(IReadOnlyList<TinEdge> edges, string actionName)
    {
        TinPerformanceDiagnostics.GetTimestamp();
        var index = GetSpatialIndex();
        var indices = new HashSet<int>();
        var markedCount = 0;
        // This copy is taken before any marking, so it can roll back the marks below and also
        // serves as the undo metadata.
        var previousMetadata = CreateMetadataCopy();
        var previousDeletedEdgeCount = deletedEdgeCount;

        for (var i = 0; i < edges.Count; i++)
        {
            var edge = edges[i];
            if (MarkEdgeDeleted(edge))
            {
                markedCount++;
            }

            foreach (var triangleIndex in index.GetEdgeTriangles(edge))
            {
                indices.Add(triangleIndex);
            }
        }

        // When no triangles were found, the deleted-edge marks are rolled back and nothing is
        // pushed. The result still reports the requested edge count with zero triangles.
        if (indices.Count == 0)
        {
            surfaceEntity.Surface.Metadata = previousMetadata;
            deletedEdgeCount = previousDeletedEdgeCount;
            return new TinBulkDeleteResult(edges.Count, 0);
        }

        var sortedIndices = indices.ToList();
        sortedIndices.Sort();
        var removedTriangles = new List<IndexedTriangleSnapshot>(sortedIndices.Count);
        for (var i = 0; i < sortedIndices.Count; i++)
        {
            var triangleIndex = sortedIndices[i];
            removedTriangles.Add(new IndexedTriangleSnapshot(triangleIndex, surfaceEntity.Surface.Triangles[triangleIndex]));
        }

        undoStack.Push(TinEditUndoSnapshot.CreateRemoval(removedTriangles, previousMetadata));
        deletedEdgeCount += markedCount;
        // Removing from the highest sorted index down keeps the remaining indices valid.
        for (var i = sortedIndices.Count - 1; i >= 0; i--)
        {
            surfaceEntity.Surface.Triangles.RemoveAt(sortedIndices[i]);
        }

        InvalidateAfterTriangleTopologyChange();
        // EdgeCount is the number of edges requested, not the number of keys newly recorded.
        return new TinBulkDeleteResult(edges.Count, removedTriangles.Count);
    }

    /// <summary>
    /// The copy uses case-insensitive keys, the same comparer that Restore uses when it puts
    /// metadata back.
    /// </summary>
    private Dictionary<string, string> CreateMetadataCopy()
    {
        return new Dictionary<string, string>(surfaceEntity.Surface.Metadata, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The HashSet decides uniqueness through its comparer, and the list keeps the first-seen
    /// order.
    /// </summary>
    private static void AddUniquePoint(TinPoint point, List<TinPoint> points, HashSet<TinPoint> pointSet)
    {
        if (pointSet.Add(point))
        {
            points.Add(point);
        }
    }

    /// <summary>
    /// Matches the edge against each triangle's edges using PointTolerance. InsertBreakline uses it
    /// to confirm the constraint survived re-triangulation.
    /// </summary>
    private static bool ContainsEdge(IReadOnlyList<TinTriangle> triangles, TinEdge edge)
    {
        for (var i = 0; i < triangles.Count; i++)
        {
            if (TriangleContainsEdge(triangles[i], edge))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Counts the union of the metadata keys and the keys of every edge whose visibility flag is
    /// false. An edge that is both recorded and hidden, or hidden in both neighbouring triangles,
    /// is counted once because the keys share one set.
    /// </summary>
    private static int GetDeletedEdgeCount(TinSurface surface)
    {
        var keys = GetDeletedEdgeKeys(surface);
        foreach (var triangle in surface.Triangles)
        {
            if (!triangle.IsEdgeABVisible)
            {
                keys.Add(new TinEdge(triangle.VertexA, triangle.VertexB).ToKey(6));
            }

            if (!triangle.IsEdgeBCVisible)
            {
                keys.Add(new TinEdge(triangle.VertexB, triangle.VertexC).ToKey(6));
            }

            if (!triangle.IsEdgeCAVisible)
            {
                keys.Add(new TinEdge(triangle.VertexC, triangle.VertexA).ToKey(6));
            }
        }

        return keys.Count;
    }

    /// <summary>
    /// A missing or whitespace-only entry gives an empty set. Empty pieces and surrounding spaces
    /// between ';' separators are dropped.
    /// </summary>
    private static HashSet<string> GetDeletedEdgeKeys(TinSurface surface)
    {
        var keys = new HashSet<string>();
        if (!surface.Metadata.TryGetValue(DeletedEdgesMetadataKey, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return keys;
        }

        foreach (var key in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            keys.Add(key);
        }

        return keys;
    }

    private static IEnumerable<(TinEdge Edge, bool IsVisible)> EnumerateTriangleIdentityBoundaryEdges(TinTriangle triangle)
    {
        yield return (new TinEdge(triangle.VertexA, triangle.VertexB), triangle.IsEdgeABVisible);
        yield return (new TinEdge(triangle.VertexB, triangle.VertexC), triangle.IsEdgeBCVisible);
        yield return (new TinEdge(triangle.VertexC, triangle.VertexA), triangle.IsEdgeCAVisible);
    }

    /// <summary>
    /// True when any of the triangle's edges matches the given edge within PointTolerance.
    /// </summary>
    private static bool TriangleContainsEdge(TinTriangle triangle, TinEdge edge)
    {
        return triangle.Edges.Any(triangleEdge => triangleEdge.Matches(edge, PointTolerance));
    }

    /// <summary>
    /// Returns the first vertex that is near neither edge endpoint in 3D. For a triangle that uses
    /// the edge, this is the third vertex.
    /// </summary>
    private static TinPoint? GetOppositeApex(TinTriangle triangle, TinEdge edge)
    {
        if (!ArePointsNear(triangle.VertexA, edge.Start) && !ArePointsNear(triangle.VertexA, edge.End))
        {
            return triangle.VertexA;
        }

        if (!ArePointsNear(triangle.VertexB, edge.Start) && !ArePointsNear(triangle.VertexB, edge.End))
        {
            return triangle.VertexB;
        }

        if (!ArePointsNear(triangle.VertexC, edge.Start) && !ArePointsNear(triangle.VertexC, edge.End))
        {
            return triangle.VertexC;
        }

        return null;
    }

    private static bool EdgeTouchesTriangle(TinEdge edge, TinTriangle triangle)
    {
        if (triangle.ContainsXY(edge.Start.X, edge.Start.Y, -1e-8)
            || triangle.ContainsXY(edge.End.X, edge.End.Y, -1e-8))
        {
            return true;
        }

        if (OnSegment(triangle.Centroid, edge.Start, edge.End, 1e-8))
        {
            return true;
        }

        foreach (var triangleEdge in triangle.Edges)
        {
            if (SegmentsIntersect(edge.Start, edge.End, triangleEdge.Start, triangleEdge.End))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A triangle is usable when its plan area exceeds 1e-9 and no two vertices coincide within
    /// PointTolerance in 3D.
    /// </summary>
    private static bool IsUsableTriangle(TinTriangle triangle)
    {
        return triangle.Area2D > 1e-9
               && !ArePointsNear(triangle.VertexA, triangle.VertexB)
               && !ArePointsNear(triangle.VertexB, triangle.VertexC)
               && !ArePointsNear(triangle.VertexC, triangle.VertexA);
    }

    /// <summary>
    /// d1 to d4 give the side of each endpoint relative to the other segment. Strictly opposite
    /// signs on both pairs mean a proper crossing. For example, (0,0)-(2,2) against (0,2)-(2,0)
    /// gives 4, -4, -4, 4. Otherwise, a near-zero value with the point inside the other segment's
    /// extent counts as a touch or collinear overlap.
    /// </summary>
    private static bool SegmentsIntersect(TinPoint firstStart, TinPoint firstEnd, TinPoint secondStart, TinPoint secondEnd)
    {
        var d1 = Cross(firstStart, firstEnd, secondStart);
        var d2 = Cross(firstStart, firstEnd, secondEnd);
        var d3 = Cross(secondStart, secondEnd, firstStart);
        var d4 = Cross(secondStart, secondEnd, firstEnd);

        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
        {
            return true;
        }

        return (Math.Abs(d1) <= 1e-9 && OnSegment(secondStart, firstStart, firstEnd, 1e-9))
               || (Math.Abs(d2) <= 1e-9 && OnSegment(secondEnd, firstStart, firstEnd, 1e-9))
               || (Math.Abs(d3) <= 1e-9 && OnSegment(firstStart, secondStart, secondEnd, 1e-9))
               || (Math.Abs(d4) <= 1e-9 && OnSegment(firstEnd, secondStart, secondEnd, 1e-9));
    }

    private static bool EdgeCrossesSegment(TinPoint segmentStart, TinPoint segmentEnd, TinPoint edgeStart, TinPoint edgeEnd)
    {
        return SegmentsIntersect(segmentStart, segmentEnd, edgeStart, edgeEnd);
    }

    /// <summary>
    /// Compares each axis separately, so the nearness region is a box 2e-6 wide, not a sphere.
    /// </summary>
    private static bool ArePointsNear(TinPoint first, TinPoint second)
    {
        return Math.Abs(first.X - second.X) <= PointTolerance
               && Math.Abs(first.Y - second.Y) <= PointTolerance
               && Math.Abs(first.Z - second.Z) <= PointTolerance;
    }

    /// <summary>
    /// Same box test as ArePointsNear, without Z, for picks that carry no elevation.
    /// </summary>
    private static bool ArePointsNear2D(TinPoint first, TinPoint second)
    {
        return Math.Abs(first.X - second.X) <= PointTolerance && Math.Abs(first.Y - second.Y) <= PointTolerance;
    }

    /// <summary>
    /// Casts a ray toward +X and toggles on each polygon edge that straddles the point's Y and lies
    /// to its right. Straddling edges have different Y values, so the division never divides by
    /// zero. For the square (0,0),(4,0),(4,4),(0,4) and the point (1,1), only the edge at x=4
    /// toggles, so the point is inside.
    /// </summary>
    private static bool IsPointInsidePolygon(TinPoint point, IReadOnlyList<ScPoint> polygon)
    {
        var inside = false;
        var vertexCount = polygon.Count;
        for (int i = 0, j = vertexCount - 1; i < vertexCount; j = i++)
        {
            var current = polygon[i];
            var previous = polygon[j];
            var crossesScanline = current.PreciseY > point.Y != previous.PreciseY > point.Y;
            if (crossesScanline)
            {
                var intersectionX = (previous.PreciseX - current.PreciseX) * (point.Y - current.PreciseY)
                                    / (previous.PreciseY - current.PreciseY)
                                    + current.PreciseX;
                if (point.X < intersectionX)
                {
                    inside = !inside;
                }
            }
        }

        return inside;
    }

    /// <summary>
    /// Tests every polygon side, including the closing side from the last vertex to the first
    /// through the modulo.
    /// </summary>
    private static bool PolygonIntersectsSegment(IReadOnlyList<ScPoint> polygon, TinPoint start, TinPoint end)
    {
        for (var i = 0; i < polygon.Count; i++)
        {
            var next = (i + 1) % polygon.Count;
            var polygonStart = new TinPoint(polygon[i].PreciseX, polygon[i].PreciseY, 0);
            var polygonEnd = new TinPoint(polygon[next].PreciseX, polygon[next].PreciseY, 0);
            if (SegmentsIntersect(start, end, polygonStart, polygonEnd))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns twice the signed area of the triangle. It is positive when third lies to the left of
    /// the direction first to second, and zero when the three points are collinear.
    /// </summary>
    private static double Cross(TinPoint first, TinPoint second, TinPoint third)
    {
        return (second.X - first.X) * (third.Y - first.Y) - (second.Y - first.Y) * (third.X - first.X);
    }

    /// <summary>
    /// The collinearity check uses an absolute tolerance on the cross product, which is an area,
    /// not a distance. The dot product must then fall between 0 and the squared length, which keeps
    /// the point between start and end.
    /// </summary>
    private static bool OnSegment(TinPoint point, TinPoint start, TinPoint end, double tolerance)
    {
        if (Math.Abs(Cross(start, end, point)) > tolerance)
        {
            return false;
        }

        var dot = (point.X - start.X) * (end.X - start.X) + (point.Y - start.Y) * (end.Y - start.Y);
        if (dot < -tolerance)
        {
            return false;
        }

        var squaredLength = (end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y);
        return dot <= squaredLength + tolerance;
    }

    private static double DistancePointToSegment(ScPoint point, TinPoint start, TinPoint end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 0)
        {
            return DistancePointToPoint(start, point);
        }

        var t = ((point.PreciseX - start.X) * dx + (point.PreciseY - start.Y) * dy) / lengthSquared;
        t = Math.Clamp(t, 0, 1);

        var projectedX = start.X + t * dx;
        var projectedY = start.Y + t * dy;
        var diffX = point.PreciseX - projectedX;
        var diffY = point.PreciseY - projectedY;
        return Math.Sqrt(diffX * diffX + diffY * diffY);
    }

    private static double DistancePointToPoint(TinPoint point, ScPoint other)
    {
        var diffX = point.X - other.PreciseX;
        var diffY = point.Y - other.PreciseY;
        return Math.Sqrt(diffX * diffX + diffY * diffY);
    }

    private readonly record struct TinEdgeHit(TinEdge Edge, int TriangleIndex, double Distance);

    private readonly record struct TinBulkDeleteResult(int EdgeCount, int TriangleCount);

    /// <summary>
    /// CloneTriangle lets snapshot creation and Restore pass on the result of Clone rather than the
    /// stored entry.
    /// </summary>
    private readonly record struct IndexedTriangleSnapshot(int Index, TinTriangle Triangle)
    {
        public TinTriangle CloneTriangle()
        {
            return Triangle.Clone();
        }
    }

    /// <summary>
    /// Holds what one edit needs to be reversed: the triangles it removed or overwrote with their
    /// indices, the range of triangles it appended, and the metadata before the edit when that
    /// changed.
    /// </summary>
    private sealed class TinEditUndoSnapshot
    {
        private TinEditUndoSnapshot(
            TinEditUndoKind kind,
            List<IndexedTriangleSnapshot> triangles,
            int addedStartIndex,
            int addedCount,
            Dictionary<string, string>? previousMetadata)
        {
            Kind = kind;
            Triangles = triangles;
            AddedStartIndex = addedStartIndex;
            AddedCount = addedCount;
            PreviousMetadata = previousMetadata;
        }

        private TinEditUndoKind Kind { get; }

        private List<IndexedTriangleSnapshot> Triangles { get; }

        private int AddedStartIndex { get; }

        private int AddedCount { get; }

        private Dictionary<string, string>? PreviousMetadata { get; }

        public static TinEditUndoSnapshot CreateOverwrite(
            List<IndexedTriangleSnapshot> triangles,
            Dictionary<string, string>? previousMetadata = null)
        {
            return new TinEditUndoSnapshot(TinEditUndoKind.Overwrite, CopyTriangles(triangles), -1, 0, previousMetadata);
        }

        public static TinEditUndoSnapshot CreateRemoval(
            List<IndexedTriangleSnapshot> triangles,
            Dictionary<string, string>? previousMetadata = null)
        {
            return new TinEditUndoSnapshot(TinEditUndoKind.Removal, CopyTriangles(triangles), -1, 0, previousMetadata);
        }

        public static TinEditUndoSnapshot CreateReplacement(
            List<IndexedTriangleSnapshot> removedTriangles,
            int addedStartIndex,
            int addedCount,
            Dictionary<string, string>? previousMetadata = null)
        {
            return new TinEditUndoSnapshot(
                TinEditUndoKind.Replacement,
                CopyTriangles(removedTriangles),
                addedStartIndex,
                addedCount,
                previousMetadata);
        }

        /// <summary>
        /// Metadata is restored first, then the triangles for the snapshot's kind. Indices outside
        /// the current list are clamped for insertion and skipped for overwriting.
        /// </summary>
        public void Restore(TinSurface surface)
        {
            if (PreviousMetadata is not null)
            {
                surface.Metadata = new Dictionary<string, string>(PreviousMetadata, StringComparer.OrdinalIgnoreCase);
            }

            switch (Kind)
            {
                case TinEditUndoKind.Overwrite:
                    for (var i = 0; i < Triangles.Count; i++)
                    {
                        var snapshot = Triangles[i];
                        if (snapshot.Index >= 0 && snapshot.Index < surface.Triangles.Count)
                        {
                            surface.Triangles[snapshot.Index] = snapshot.CloneTriangle();
                        }
                    }
                    break;
                case TinEditUndoKind.Removal:
                    // Reinserting in ascending index order puts each triangle back at its original
                    // position. Every lower index has already been filled, so the later indices
                    // line up again.
                    Triangles.Sort(static (first, second) => first.Index.CompareTo(second.Index));
                    for (var i = 0; i < Triangles.Count; i++)
                    {
                        var snapshot = Triangles[i];
                        var insertIndex = Math.Clamp(snapshot.Index, 0, surface.Triangles.Count);
                        surface.Triangles.Insert(insertIndex, snapshot.CloneTriangle());
                    }
                    break;
                case TinEditUndoKind.Replacement:
                    // The appended replacement block is removed before the old triangles are
                    // reinserted, so their original indices are valid again. The range is cut
                    // short if the list has fewer triangles than expected.
                    if (AddedCount > 0 && AddedStartIndex >= 0 && AddedStartIndex <= surface.Triangles.Count)
                    {
                        var removableCount = Math.Min(AddedCount, surface.Triangles.Count - AddedStartIndex);
                        surface.Triangles.RemoveRange(AddedStartIndex, removableCount);
                    }

                    Triangles.Sort(static (first, second) => first.Index.CompareTo(second.Index));
                    for (var i = 0; i < Triangles.Count; i++)
                    {
                        var snapshot = Triangles[i];
                        var insertIndex = Math.Clamp(snapshot.Index, 0, surface.Triangles.Count);
                        surface.Triangles.Insert(insertIndex, snapshot.CloneTriangle());
                    }
                    break;
            }
        }

        /// <summary>
        /// Stores the result of CloneTriangle for each entry, keeping its index.
        /// </summary>
        private static List<IndexedTriangleSnapshot> CopyTriangles(List<IndexedTriangleSnapshot> triangles)
        {
            var copy = new List<IndexedTriangleSnapshot>(triangles.Count);
            for (var i = 0; i < triangles.Count; i++)
            {
                copy.Add(new IndexedTriangleSnapshot(triangles[i].Index, triangles[i].CloneTriangle()));
            }

            return copy;
        }
    }

    private enum TinEditUndoKind
    {
        Overwrite = 0,
        Removal = 1,
        Replacement = 2
    }

    /// <summary>
    /// Lets HashSet merge points within PointTolerance. GetHashCode rounds each coordinate to six
    /// decimals.
    /// </summary>
    private sealed class TinPointEqualityComparer : IEqualityComparer<TinPoint>
    {
        public static readonly TinPointEqualityComparer Instance = new();

        public bool Equals(TinPoint first, TinPoint second)
        {
            return ArePointsNear(first, second);
        }

        public int GetHashCode(TinPoint point)
        {
            return HashCode.Combine(
                Math.Round(point.X, 6),
                Math.Round(point.Y, 6),
                Math.Round(point.Z, 6));
        }
    }
}
