/*
 * Immutable record for one position sample: coordinates, optional accuracy, heading, speed and
 * altitude, a UTC timestamp that defaults to creation time, the source name and fix status.
 */
using System;

namespace Core;

public sealed record LocationFix
{
    public double Latitude { get; init; }

    public double Longitude { get; init; }

    public double? AccuracyMeters { get; init; }

    public double? HeadingDegrees { get; init; }

    public double? SpeedMetersPerSecond { get; init; }

    public double? AltitudeMeters { get; init; }

    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

    public string SourceName { get; init; } = string.Empty;

    public bool HasFix { get; init; }

    public string FixStatusText { get; init; }
}
