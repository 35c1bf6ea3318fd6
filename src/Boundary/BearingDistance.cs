namespace Boundary;

/// <summary>
/// A bearing and distance pair as text.
/// </summary>
public sealed record BearingDistance(
    string Bearing,
    string Distance);
