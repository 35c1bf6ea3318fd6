/*
 * Immutable value for one position reading: a world-space point, an optional accuracy and heading,
 * the name of its source and a placeholder flag, set through its constructor or init accessors.
 */
using GalriNor.App.CAD.Entities;

namespace Core
{
    public sealed record PositionFix
    {
        public PositionFix(ScPoint worldPoint, double? accuracyWorldUnits, double? headingDegrees, string sourceName, bool isPlaceholder)
        {
            WorldPoint = worldPoint;
            AccuracyWorldUnits = accuracyWorldUnits;
            HeadingDegrees = headingDegrees;
            SourceName = sourceName;
            IsPlaceholder = isPlaceholder;
        }

        public ScPoint WorldPoint { get; init; }

        public double? AccuracyWorldUnits { get; init; }

        public double? HeadingDegrees { get; init; }

        public string SourceName { get; init; }

        public bool IsPlaceholder { get; init; }

        /// <summary>
        /// Lets callers unpack a fix positionally, as in var (point, accuracy, heading, name,
        /// placeholder) = fix; the out parameters follow the constructor's order.
        /// </summary>
        public void Deconstruct(out ScPoint worldPoint, out double? accuracyWorldUnits, out double? headingDegrees, out string sourceName, out bool isPlaceholder)
        {
            worldPoint = WorldPoint;
            accuracyWorldUnits = AccuracyWorldUnits;
            headingDegrees = HeadingDegrees;
            sourceName = SourceName;
            isPlaceholder = IsPlaceholder;
        }
    }
}
