namespace Workflows;

/// <summary>
/// Describes a paper size in millimeters and PDF points.
/// </summary>
public sealed record PageSize(
    double WidthMillimeters,
    double HeightMillimeters,
    float WidthPoints,
    float HeightPoints);
