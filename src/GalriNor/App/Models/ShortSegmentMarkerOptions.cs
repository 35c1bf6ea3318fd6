/*
 * Options for marking short segments, with the marker radius derived from the length limit.
 */
using System;

namespace GalriNor.App.Models;

public sealed record ShortSegmentMarkerOptions(double MaximumSegmentLength)
{
    public const string LayerName = "ShortSegmentMark";
    public const string DefaultMarkerStyle = "1 Red";
    public const double Epsilon = 0.000000001;
    public const double MinimumRadius = 0.5;

    /// <summary>
    /// The radius is half the limit, with a floor of MinimumRadius. A limit of 3 gives 1.5, a limit
    /// of 0.4 gives 0.5, and any limit at or below Epsilon gives 0.5.
    /// </summary>
    public double MarkerRadius =>
        MaximumSegmentLength <= Epsilon
            ? MinimumRadius
            : Math.Max(MinimumRadius, MaximumSegmentLength * 0.5);
}
