using GalriNor.App.CAD.Entities;

namespace Geometry;

/// <summary>
/// A hit on one segment of an entity.
/// </summary>
public sealed record SegmentHit (
    ScEntity Source,
    int SegmentIndex,
    ScPoint Start,
    ScPoint End);
