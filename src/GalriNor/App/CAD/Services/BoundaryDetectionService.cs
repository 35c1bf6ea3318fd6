/*
 * Records for closed-perimeter detection: options turn a raw gap into floored tolerances, a
 * request pairs line segments with options, and results carry vertices or a shared empty failure.
 */
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.CAD.Services
{
    /// <summary>
    /// Configurable behavior for closed-perimeter detection.
    /// </summary>
    public sealed record BoundaryDetectionOptions(double GapTolerance)
    {
        /// <summary>
        /// Floors the gap near 0.01, so zero or negative input still gives a small positive
        /// tolerance.
        /// </summary>
        public double EffectiveGapTolerance => Math.Max(GapTolerance, 0.01f);
        /// <summary>
        /// Half the effective gap, floored again: 0.5 gives 0.25, but 0.01 halves to 0.005 and is
        /// raised back.
        /// </summary>
        public double ChordTolerance => Math.Max(EffectiveGapTolerance * 0.5, 0.01f);
    }

    public sealed record BoundaryDetectionResult(
        bool Success,
        IReadOnlyList<ScPoint> Vertices)
    {
        /// <summary>
        /// One shared instance with Success false and no vertices.
        /// </summary>
        public static BoundaryDetectionResult Failure { get; }
            = new(false, Array.Empty<ScPoint>());
    }
}

namespace CadImport
{
    public sealed record BoundaryRequest(IReadOnlyList<LineSegment> Segments, BoundaryDetectionOptions Options);

    public readonly record struct LineSegment(ScPoint Start, ScPoint End);

    public sealed record DetectedBoundary(IReadOnlyList<ScPoint> Vertices, double Area);
}
