namespace Boundary;

/// <summary>
/// Segmento para previews 2D.
/// </summary>
/// <param name="IsTieLine">
/// True cuando el segmento es tie-line.
/// </param>
public sealed record ISketchSegment(
    double StartX, double StartY,
    double EndX, double EndY,
    bool IsTieLine);
