/*
 * Wraps one picked piece of geometry for a fillet: a whole ScLine or one segment of an ScPolyline,
 * plus a separate working ScLine that can be trimmed without touching the drawing. Create
 * hit-tests a point and builds the wrapper. TryFindAdjacency decides whether two wrappers are
 * consecutive segments of the same polyline, and in which order. ApplyToSource, TryJoin and
 * ReplaceJoinVertices then write the working result back into the source entity.
 */
using CadImport;
using Collections;
using GalriNor.App.CAD.Entities;

namespace Geometry;

internal sealed class FilletSegment
{
    private FilletSegment(ScEntity sourceEntity, ScLine workingLine, ScPolyline? sourcePolyline, int segmentIndex)
    {
        SourceEntity = sourceEntity;
        WorkingLine = workingLine;
        SourcePolyline = sourcePolyline;
        SegmentIndex = segmentIndex;
    }

    public ScEntity SourceEntity { get; }
    public ScLine WorkingLine { get; }
    public ScPolyline? SourcePolyline { get; }
    /// <summary>
    /// -1 for plain lines. For polylines it is the segment that starts at vertex SegmentIndex, as
    /// ApplyToSource shows.
    /// </summary>
    public int SegmentIndex { get; }

    public static FilletSegment? Create(CadDrawing controller, ScPoint worldPoint)
    {
        ScEntity? entity = controller.HitTestEntity(worldPoint);

        if (entity is ScLine line)
        {
            // A new line with the same style, so trimming it leaves the drawing unchanged until
            // the result is written back.
            ScLine work = new(line.Start, line.End, line.LayerName, line.ColorName, line.LineTypeName, line.LineWeight);
            work.SetLineTypeScale(line.LineTypeScale);

            return new FilletSegment(line, work, null, -1);
        }

        // Polylines with fewer than two vertices, and hits on other entity types, give null.
        if (entity is ScPolyline polyline && polyline.Vertices.Count >= 2)
        {
            // The segment nearest the click is used, not simply the first one.
            int segmentIndex = FindClosestSegmentIndex(polyline, worldPoint);

            if (!polyline.TryGetSegment(segmentIndex, out ScPoint start, out ScPoint end))
            {
                return null;
            }

            ScLine work = new(start, end, polyline.LayerName, polyline.ColorName, polyline.LineTypeName, polyline.LineWeight);
            work.SetLineTypeScale(polyline.LineTypeScale);

            return new FilletSegment(polyline, work, polyline, segmentIndex);
        }

        return null;
    }

    public bool IsSameSegment(FilletSegment other)
    {
        // Compares identity, not geometry. Two picks on one line, or on one segment of the same
        // polyline, are equal; separate entities that overlap are not.
        return ReferenceEquals(SourceEntity, other.SourceEntity) &&
               SegmentIndex == other.SegmentIndex;
    }

    public void ApplyToSource()
    {
        if (SourceEntity is ScLine sourceLine)
        {
            sourceLine.SetStart(WorkingLine.Start);
            sourceLine.SetEnd(WorkingLine.End);
            return;
        }

        // Writes the start to vertex SegmentIndex and the end to the next vertex, wrapping to 0
        // for the closing segment; with 4 vertices, segment 3 writes vertices 3 and 0.
        if (SourcePolyline is not null && SegmentIndex >= 0)
        {
            SourcePolyline.SetVertex(SegmentIndex, WorkingLine.Start);
            SourcePolyline.SetVertex(SegmentIndex == SourcePolyline.Vertices.Count - 1 ? 0 : SegmentIndex + 1, WorkingLine.End);
        }
    }

    public bool TryJoin(FilletSegment other)
    {
        if (!TryFindAdjacency(other, out FilletSegment first, out FilletSegment second, out _))
        {
            return false;
        }

        // The shared vertex becomes two points: the earlier segment's trimmed end and the later
        // segment's trimmed start. If they lie within 0.01 of each other they collapse to one
        // vertex.
        return ReplaceJoinVertices(other, [first.WorkingLine.End, second.WorkingLine.Start]);
    }

    public bool GetOrderedPair(FilletSegment other, out FilletSegment first, out FilletSegment second)
    {
        first = null!;
        second = null!;

        if (!TryFindAdjacency(other, out FilletSegment orderedFirst, out FilletSegment orderedSecond, out _))
        {
            return false;
        }

        first = orderedFirst;
        second = orderedSecond;
        return true;
    }

    public bool TryFindAdjacency(FilletSegment other, out FilletSegment first, out FilletSegment second, out int boundaryVertexIndex)
    {
        first = null!;
        second = null!;
        boundaryVertexIndex = -1;

        // Only segments of the same polyline instance can qualify, so plain lines always give
        // false.
        if (SourcePolyline is null || !ReferenceEquals(SourcePolyline, other.SourcePolyline))
        {
            return false;
        }

        int lastSegment = SourcePolyline.SegmentCount - 1;

        // The boundary is the start vertex of the later segment; segments 2 and 3 give vertex 3.
        if (SegmentIndex + 1 == other.SegmentIndex)
        {
            first = this;
            second = other;
            boundaryVertexIndex = other.SegmentIndex;
            return true;
        }

        if (other.SegmentIndex + 1 == SegmentIndex)
        {
            first = other;
            second = this;
            boundaryVertexIndex = SegmentIndex;
            return true;
        }

        // On a closed polyline, the last segment and segment 0 meet at vertex 0.
        if (SourcePolyline.IsClosed && SegmentIndex == lastSegment && other.SegmentIndex == 0)
        {
            first = this;
            second = other;
            boundaryVertexIndex = 0;
            return true;
        }

        if (SourcePolyline.IsClosed && other.SegmentIndex == lastSegment && SegmentIndex == 0)
        {
            first = other;
            second = this;
            boundaryVertexIndex = 0;
            return true;
        }

        return false;
    }

    public bool ReplaceJoinVertices(FilletSegment other, IReadOnlyList<ScPoint> replacementPoints)
    {
        // Nothing changes when the segments are not adjacent or no replacement points are given.
        if (!TryFindAdjacency(other, out _, out _, out int boundaryVertexIndex) || SourcePolyline is null || replacementPoints.Count == 0)
        {
            return false;
        }

        bool closed = SourcePolyline.IsClosed;
        List<ScPoint> points = [];

        // For the closing join, vertex 0 is replaced by the new points at the front of the list,
        // followed by the remaining vertices.
        if (closed && boundaryVertexIndex == 0)
        {
            foreach (ScPoint point in replacementPoints)
            {
                AddDistinctPointTo(points, point);
            }

            for (int i = 1; i < SourcePolyline.Vertices.Count; i++)
            {
                AddDistinctPointTo(points, SourcePolyline.Vertices[i]);
            }
        }
        else
        {
            // The boundary vertex itself is dropped. With vertices A,B,C,D and boundary 2, the
            // result is A,B, then the new points, then D.
            for (int i = 0; i < boundaryVertexIndex; i++)
            {
                AddDistinctPointTo(points, SourcePolyline.Vertices[i]);
            }

            foreach (ScPoint point in replacementPoints)
            {
                AddDistinctPointTo(points, point);
            }

            for (int i = boundaryVertexIndex + 1; i < SourcePolyline.Vertices.Count; i++)
            {
                AddDistinctPointTo(points, SourcePolyline.Vertices[i]);
            }
        }

        SourcePolyline.SetVertices(points);
        // Restores the closed flag that was read before the vertex list was replaced.
        SourcePolyline.ApplyClosedState(closed);
        return true;
    }

    private static int FindClosestSegmentIndex(ScPolyline? polyline, ScPoint point)
    {
        // Ties keep the lower index, because only a strictly smaller distance replaces the best
        // one. If no segment can be read, 0 is returned.
        int result = 0;
        float best = float.MaxValue;

        for (int i = 0; i < polyline!.SegmentCount; i++)
        {
            if (polyline.TryGetSegment(i, out ScPoint start, out ScPoint end))
            {
                float distance = GeometryOps.DistanceToSegment(point, start, end);

                if (distance < best)
                {
                    best = distance;
                    result = i;
                }
            }
        }

        return result;
    }

    private static void AddDistinctPointTo(List<ScPoint> target, ScPoint point)
    {
        // Only the last added point is compared, so a point within 0.01 of its predecessor is
        // skipped. The first and last points of a closed list are never compared with each other.
        if (target.Count == 0 || ScPoint.Distance(target[^1], point) > 0.01f)
        {
            target.Add(point);
        }
    }
}
