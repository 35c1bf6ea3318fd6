/*
 * Computes a padded view box and scale that fit a set of map or diagram points into a canvas, and
 * maps coordinates to screen positions. The two public fit methods gather points from their own
 * item types and pass them to Calculate. Calculate also uses the item distances to flag networks
 * whose scales differ widely. ToScreenPoint reads the returned bounds. The useAdjustedCoordinates
 * flag should match between fitting and drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriNor.App.Models.Gnss;

namespace BaselineProcessing;

public sealed class MapViewFitter
{
    public const string LargeNetworkExtentWarning = "Large network extent detected. Use Zoom To Selected for local inspection.";
    /// <summary>
    /// Fraction of the point extent added on each side before fitting.
    /// </summary>
    private const double Padding = 0.10d;
    private const double MinimumPaddingMeters = 50d;
    private const double NodeRadiusAllowanceMeters = 34d;

    public GnssVisualFitBounds FitBoundsToStations(
        IReadOnlyList<GnssMapStationPoint> stations,
        IReadOnlyList<GnssMapBaselineLine> baselines,
        double width = 1000d,
        double height = 600d,
        bool useAdjustedCoordinates = false)
    {
        // Station names must be unique ignoring case, or ToDictionary throws.
        var stationLookup = stations.ToDictionary(station => station.StationName, StringComparer.OrdinalIgnoreCase);
        var points = stations
            .Select(station => ResolveStationPosition(station, useAdjustedCoordinates))
            .ToList();
        foreach (var baseline in baselines)
        {
            // A known station's position wins over the baseline's own coordinates. An endpoint
            // matching no station is added only when both of its coordinates are present.
            if (stationLookup.TryGetValue(baseline.FromStationName, out var from))
            {
                points.Add(ResolveStationPosition(from, useAdjustedCoordinates));
            }
            else if (baseline.FromEasting is { } fromEasting && baseline.FromNorthing is { } fromNorthing)
            {
                points.Add((fromEasting, fromNorthing));
            }

            if (stationLookup.TryGetValue(baseline.ToStationName, out var to))
            {
                points.Add(ResolveStationPosition(to, useAdjustedCoordinates));
            }
            else if (baseline.ToEasting is { } toEasting && baseline.ToNorthing is { } toNorthing)
            {
                points.Add((toEasting, toNorthing));
            }
        }

        // The distances only drive the large-extent warning, not the box.
        return Calculate(points, baselines.Select(baseline => baseline.DistanceMeters), stations.Count, baselines.Count, width, height);
    }

    public GnssVisualFitBounds FitBoundsToNetwork(
        IReadOnlyList<GnssNetworkDiagramNode> nodes,
        IReadOnlyList<GnssNetworkDiagramEdge> edges,
        double width = 1000d,
        double height = 600d)
    {
        // Node positions are used as given. Edges add only endpoints with both X and Y set.
        var points = nodes
            .Select(node => (node.X, node.Y))
            .ToList();
        foreach (var edge in edges)
        {
            if (edge.FromX is { } fromX && edge.FromY is { } fromY)
            {
                points.Add((fromX, fromY));
            }

            if (edge.ToX is { } toX && edge.ToY is { } toY)
            {
                points.Add((toX, toY));
            }
        }

        return Calculate(points, edges.Select(edge => edge.DistanceMeters), nodes.Count, edges.Count, width, height);
    }

    /// <summary>
    /// The bounds centre lands at the canvas centre, and Y is flipped so that north points up. For
    /// example, with width 1000, CenterEasting 500 and Scale 2, easting 510 gives x = 500 + 20 =
    /// 520.
    /// </summary>
    public static (double X, double Y) ToScreenPoint(double easting, double northing, GnssVisualFitBounds bounds, double width, double height)
    {
        var x = width / 2d + (easting - bounds.CenterEasting) * bounds.Scale;
        var y = height / 2d - (northing - bounds.CenterNorthing) * bounds.Scale;
        return (x, y);
    }

    private static GnssVisualFitBounds Calculate(
        IReadOnlyList<(double X, double Y)> points,
        IEnumerable<double> distances,
        int stationCount,
        int baselineCount,
        double width,
        double height)
    {
        // With no points, this returns unit bounds centred on zero so that callers still get a
        // nonzero scale.
        if (points.Count == 0)
        {
            return new GnssVisualFitBounds { Width = 1d, Height = 1d, Scale = 1d };
        }

        var minX = points.Min(point => point.X);
        var maxX = points.Max(point => point.X);
        var minY = points.Min(point => point.Y);
        var maxY = points.Max(point => point.Y);
        // The floor of 1 keeps a single point or a line of points from dividing by zero.
        var totalWidth = Math.Max(1d, maxX - minX);
        var totalHeight = Math.Max(1d, maxY - minY);
        var availableWidth = Math.Max(1d, width - 168d);
        var availableHeight = Math.Max(1d, height - 168d);
        // A preliminary scale fits the extent, widened by Padding on both sides, into the reduced
        // area.
        var allowancePadding = Math.Max(1e-7, Math.Min(availableWidth / (totalWidth * (1d + (2 * Padding))), availableHeight / (totalHeight * (1d + (2 * Padding)))));
        // The margin is the larger of 10% of the extent or 84 screen units turned into coordinate
        // units. Take a 1000 by 500 extent on a 1000 by 600 canvas: the preliminary scale is
        // min(832/1200, 432/600) = 0.693. Both margins are then 121.2, and the final scale is
        // min(1000/1242.3, 600/742.3) = 0.805.
        var allowanceX = Math.Max(totalWidth * Padding, 84d / allowancePadding);
        var allowanceY = Math.Max(totalHeight * Padding, 84d / allowancePadding);
        minX -= allowanceX;
        maxX += allowanceX;
        minY -= allowanceY;
        maxY += allowanceY;
        var fittedWidth = Math.Max(1d, maxX - minX);
        var fittedHeight = Math.Max(1d, maxY - minY);
        var scale = Math.Max(1e-7, Math.Min(width / fittedWidth, height / fittedHeight));
        // Zero and negative distances are ignored, so fewer than two distinct positive values
        // cannot warn.
        var positiveDistances = distances.Where(distance => distance > 0d).OrderBy(distance => distance).ToList();
        var shortest = positiveDistances.Count == 0 ? 0d : positiveDistances[0];
        var longest = positiveDistances.Count == 0 ? 0d : positiveDistances[^1];
        // The warning needs the longest distance to be at least 1000 times the shortest, for
        // example 5 m and 5000 m.
        var largeWarning = longest > 0d && shortest > 0d && (longest / shortest) >= 1000d;
        return new GnssVisualFitBounds
        {
            MinEasting = minX,
            MaxEasting = maxX,
            MinNorthing = minY,
            MaxNorthing = maxY,
            Width = fittedWidth,
            Height = fittedHeight,
            CenterEasting = (minX + maxX) / 2d,
            CenterNorthing = (minY + maxY) / 2d,
            Scale = scale,
            StationCount = stationCount,
            BaselineCount = baselineCount,
            IsLargeNetworkExtent = largeWarning,
            Warning = largeWarning ? LargeNetworkExtentWarning : string.Empty
        };
    }

    /// <summary>
    /// Adjusted mode falls back per axis: adjusted, then projected, then raw.
    /// </summary>
    public static (double Easting, double Northing) ResolveStationPosition(GnssMapStationPoint station, bool useAdjustedCoordinates)
    {
        if (!useAdjustedCoordinates)
        {
            return (station.Easting, station.Northing);
        }

        return (
            station.AdjustedEasting ?? station.ProjectedEasting ?? station.Easting,
            station.AdjustedNorthing ?? station.ProjectedNorthing ?? station.Northing);
    }
}
