namespace Boundary;

/// <summary>
/// Segmento para previews 2D.
/// </summary>
/// <param name="IsTieLine">
/// True cuando el segmento es tie-line.
/// </param>
public sealed record ISketchSegment(
    double X1, double Y1,
    double X2, double Y2,
    bool IsTieLine);
