/*
 * Maps a polyline's vertex indices to one-based corner numbers and edge labels under one of two
 * orderings, chosen by useLegacySemantics: plain vertex order or the order from
 * PolylineMath.CounterClockwiseIndices. GetIndexList picks the ordering, and the other methods
 * build on it; GetLocatedCornerSegment adds vertex positions to GetCornerSegment's result.
 */
using System.Globalization;
using Geometry;
using GalriNor.App.CAD.Entities;

namespace Subdivision;

internal static class CornerIndexing
{
    public static IReadOnlyList<int> GetVertexIndices(ScPolyline polyline)
        => Enumerable.Range(0, polyline.Vertices.Count).ToArray();

    public static IReadOnlyList<int> GetPolylineIndices(ScPolyline polyline)
        => PolylineMath.CounterClockwiseIndices(polyline);

    /// <summary>
    /// Returns the one-based position of rawIndex in the legacy order, falling back to rawIndex + 1
    /// when the order does not contain it.
    /// </summary>
    public static int GetDisplayNumber(ScPolyline polyline, int rawIndex)
    {
        var legacyOrder = GetPolylineIndices(polyline);
        for (var i = 0; i < legacyOrder.Count; i++)
        {
            if (legacyOrder[i] == rawIndex)
            {
                return i + 1;
            }
        }

        return rawIndex + 1;
    }

    public static IReadOnlyList<int> GetIndexList(ScPolyline polyline, bool useLegacySemantics)
        => useLegacySemantics ? GetPolylineIndices(polyline) : GetVertexIndices(polyline);

    public static int GetFirstIndex(ScPolyline polyline, bool useLegacySemantics)
    {
        var order = GetIndexList(polyline, useLegacySemantics);
        // An empty polyline yields 0 instead of throwing.
        return order.Count == 0 ? 0 : order[0];
    }

    public static int GetDisplayIndex(ScPolyline polyline, int currentRawIndex, bool useLegacySemantics)
    {
        if (!useLegacySemantics)
        {
            return currentRawIndex + 1;
        }

        var order = GetIndexList(polyline, true);
        for (var i = 0; i < order.Count; i++)
        {
            if (order[i] == currentRawIndex)
            {
                return i + 1;
            }
        }

        return currentRawIndex + 1;
    }

    public static CornerSegment GetCornerSegment(ScPolyline polyline, int currentRawIndex, bool useLegacySemantics)
    {
        var order = GetIndexList(polyline, useLegacySemantics);
        if (order.Count == 0)
        {
            return new CornerSegment(0, 0, 0, 0, string.Empty);
        }

        // currentRawIndex is used as a position in the order, not as a vertex index, and the
        // modulo wraps it, so with 4 entries position 3 pairs order[3] with order[0].
        var currentIndex = order[currentRawIndex % order.Count];
        var nextIndex = order[(currentRawIndex + 1) % order.Count];
        var fromCorner = currentRawIndex + 1;
        // The last position closes the ring back to corner 1, so with 4 corners position 3 gives
        // the label 4_1, numbered by position rather than by vertex index.
        var toCorner = currentRawIndex == order.Count - 1 ? 1 : currentRawIndex + 2;
        return new CornerSegment(
            currentIndex,
            nextIndex,
            fromCorner,
            toCorner,
            $"{fromCorner.ToString(CultureInfo.InvariantCulture)}_{toCorner.ToString(CultureInfo.InvariantCulture)}");
    }

    public static EdgeLink GetLocatedCornerSegment(
        ScPolyline polyline,
        int currentRawIndex,
        bool useLegacySemantics)
    {
        var segment = GetCornerSegment(polyline, currentRawIndex, useLegacySemantics);
        // With no vertices the segment is all zeros, so both positions are left default instead of
        // indexing an empty list.
        if (polyline.Vertices.Count == 0)
        {
            return new EdgeLink(
                segment.FromRawIndex,
                segment.ToRawIndex,
                segment.FromCorner,
                segment.ToCorner,
                segment.Label,
                default,
                default);
        }

        return new EdgeLink(
            segment.FromRawIndex,
            segment.ToRawIndex,
            segment.FromCorner,
            segment.ToCorner,
            segment.Label,
            polyline.Vertices[segment.FromRawIndex],
            polyline.Vertices[segment.ToRawIndex]);
    }
}

internal readonly record struct CornerSegment(
    int FromRawIndex,
    int ToRawIndex,
    int FromCorner,
    int ToCorner,
    string Label);
