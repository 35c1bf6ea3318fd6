using GalriNor.App.CAD.Entities;

namespace Workflows;

/// <summary>
/// A point where a polyline is split: the segment it lies on, its position along that segment
/// (0 at the segment's start, 1 at its end) and the point itself.
/// </summary>
internal sealed record TrimSplitPoint(int SegmentIndex, double T, ScPoint Point);

/// <summary>
/// One segment of a polyline moved sideways by an offset distance.
/// </summary>
internal sealed record OffsetSegment(ScPoint Start, ScPoint End);
