/*
 * Describes one short polyline segment: its source polyline, index, length and midpoint.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Models;

public sealed record ShortSegmentInfo(
    ScPolyline SourcePolyline,
    int SegmentIndex,
    double Length,
    ScPoint MidPoint);
