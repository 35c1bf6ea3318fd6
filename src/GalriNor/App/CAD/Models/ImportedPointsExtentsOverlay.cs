/*
 * Immutable record of a point set's bounding box, center, point count and marker size, with
 * derived width and height and a validity check; SamplePoints is an empty list unless it is set at
 * construction.
 */
using System;
using System.Collections.Generic;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Models;

public sealed record ImportedPointsExtentsOverlay(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    ScPoint Center,
    int PointCount,
    double MarkerWorldSize)
{
    public IReadOnlyList<ScPoint> SamplePoints { get; init; } = Array.Empty<ScPoint>();

    public double Width => MaxX - MinX;

    public double Height => MaxY - MinY;

    /// <summary>
    /// Requires at least one point, finite bounds and a positive finite marker size; Center,
    /// SamplePoints and whether Min is below Max are not checked.
    /// </summary>
    public bool IsValid =>
        PointCount > 0
        && double.IsFinite(MinX)
        && double.IsFinite(MinY)
        && double.IsFinite(MaxX)
        && double.IsFinite(MaxY)
        && double.IsFinite(MarkerWorldSize)
        && MarkerWorldSize > 0.0;
}
