/*
 * Finds a polyline vertex by proximity and moves a single vertex by index; neither method changes
 * the vertex count.
 */
using GalriNor.App.CAD.Entities;

namespace ParcelImport;

public sealed class VertexLocator
{
    /// <summary>
    /// Compares squared distances, which keeps the same ordering without a square root. On a tie
    /// the lowest index is kept, because only a strictly smaller distance replaces the best.
    /// Returns -1 only for an empty polyline.
    /// </summary>
    public int FindNearestVertexIndex(ScPolyline polyline, ScPoint changedPoint)
    {
        if (polyline.Vertices.Count == 0)
        {
            return -1;
        }

        double best = double.MaxValue;
        int bestIndex = 0;
        for (int i = 0; i < polyline.Vertices.Count; i++)
        {
            ScPoint vertex = polyline.Vertices[i];
            double dx = vertex.PreciseX - changedPoint.PreciseX;
            double dy = vertex.PreciseY - changedPoint.PreciseY;
            double distanceSquared = dx * dx + dy * dy;
            if (distanceSquared < best)
            {
                best = distanceSquared;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// Returns false for an out-of-range index and leaves the polyline untouched. When close is
    /// true and the polyline was closed before the edit, the closed state is applied again after
    /// the vertex moves.
    /// </summary>
    public bool SetVertex(ScPolyline polyline, int vertexIndex, ScPoint newPoint, bool close = true)
    {
        if (vertexIndex < 0 || vertexIndex >= polyline.Vertices.Count)
        {
            return false;
        }

        bool wasClosed = polyline.IsClosed;
        polyline.SetVertex(vertexIndex, newPoint);
        if (close && wasClosed)
        {
            polyline.ApplyClosedState(true);
        }

        return true;
    }
}
