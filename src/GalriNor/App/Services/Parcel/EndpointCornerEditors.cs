/*
 * Inserts and removes corners on closed polyline boundaries and sets a corner's coordinates by
 * number. Insert projects the handle onto every segment and adds a vertex at the closest
 * projection. Remove deletes the vertex that VertexLocator reports as nearest the handle. Both
 * edits change the polyline in place and report the outcome in one result record.
 */
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Parcel;

namespace GalriNor.App.Services.Parcel
{
    /// <summary>
    /// On failure VertexIndex is -1 and EditedPoint is null; on success it is the zero-based index
    /// touched and the inserted or removed point.
    /// </summary>
    public sealed record InsertRemoveCornerEditResult(
        bool Succeeded,
        string Message,
        int VertexIndex,
        ScPoint? EditedPoint);
}

namespace ParcelImport
{
    public sealed class CornerEditor
    {
        public InsertRemoveCornerEditResult InsertCorner(ScPolyline polyline, ScPoint handlePoint)
        {
            if (!polyline.IsClosed || polyline.Vertices.Count < 3 || polyline.SegmentCount == 0)
            {
                return new InsertRemoveCornerEditResult(false, "Select a closed polyline boundary first.", -1, null);
            }

            var bestDistance = double.MaxValue;
            var bestSegmentIndex = -1;
            var bestPoint = default(ScPoint);
            for (var i = 0; i < polyline.SegmentCount; i++)
            {
                if (!polyline.TryGetSegment(i, out var start, out var end))
                {
                    continue;
                }

                var candidate = ProjectPointToSegment(start, end, handlePoint);
                var distance = ScPoint.PreciseDistance(candidate, handlePoint);
                // The strict comparison keeps the earliest segment when two are equally close.
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                bestSegmentIndex = i;
                bestPoint = candidate;
            }

            if (bestSegmentIndex < 0)
            {
                return new InsertRemoveCornerEditResult(false, "No boundary segment found near the handle.", -1, null);
            }

            // Inserts after the nearest segment's index, so nearest segment 2 gives index 3, which
            // the message shows as vertex 4.
            var insertIndex = bestSegmentIndex + 1;
            polyline.InsertVertex(insertIndex, bestPoint);
            polyline.ApplyClosedState(true);
            return new InsertRemoveCornerEditResult(
                true,
                $"Inserted point at vertex {insertIndex + 1}.",
                insertIndex,
                bestPoint);
        }

        public InsertRemoveCornerEditResult RemoveCorner(ScPolyline polyline, ScPoint handlePoint)
        {
            if (!polyline.IsClosed || polyline.Vertices.Count < 3)
            {
                return new InsertRemoveCornerEditResult(false, "Select a closed polyline boundary first.", -1, null);
            }

            // Needs more than three vertices so at least three corners remain after removal.
            if (polyline.Vertices.Count <= 3)
            {
                return new InsertRemoveCornerEditResult(false, "Cannot remove below a minimum 3-corner boundary.", -1, null);
            }

            var cornerIndex = new VertexLocator().FindNearestVertexIndex(polyline, handlePoint);
            if (cornerIndex < 0)
            {
                return new InsertRemoveCornerEditResult(false, "No corner found near the handle.", -1, null);
            }

            // Read before removal so the result can report the deleted point.
            var removed = polyline.Vertices[cornerIndex];
            polyline.RemoveVertex(cornerIndex);
            polyline.ApplyClosedState(true);
            return new InsertRemoveCornerEditResult(
                true,
                $"Removed corner {cornerIndex + 1}.",
                cornerIndex,
                removed);
        }

        private static ScPoint ProjectPointToSegment(ScPoint start, ScPoint end, ScPoint point)
        {
            var dx = end.PreciseX - start.PreciseX;
            var dy = end.PreciseY - start.PreciseY;
            var lengthSq = (dx * dx) + (dy * dy);
            // A segment of near-zero length has no usable direction, so its start stands in as the
            // projection.
            if (lengthSq <= 1e-12)
            {
                return start;
            }

            // t is the handle's position along the segment as a fraction of its length; with start
            // (0,0), end (10,0) and handle (4,3), t = 40/100 = 0.4, giving (4,0).
            var t = (((point.PreciseX - start.PreciseX) * dx) + ((point.PreciseY - start.PreciseY) * dy)) / lengthSq;
            // Clamping keeps the result on the segment, so a handle at (15,2) gives t = 1.5,
            // clamped to 1, returning the end (10,0).
            t = Math.Clamp(t, 0d, 1d);
            return new ScPoint(
                start.PreciseX + (dx * t),
                start.PreciseY + (dy * t),
                0d);
        }
    }

    public sealed class PointCornerEditor
    {
        private readonly VertexLocator _vertexLocator = new();

        public bool SetCornerCoordinates(
            ScPolyline polyline,
            int cornerNumber,
            double northing,
            double easting)
        {
            // Corner numbers are one-based and vertex indexes zero-based, so corner 1 maps to
            // index 0.
            var vertexIndex = cornerNumber - 1;
            return _vertexLocator.SetVertex(
                polyline,
                vertexIndex,
                new ScPoint(northing, easting, 0d),
                true);
        }
    }
}
