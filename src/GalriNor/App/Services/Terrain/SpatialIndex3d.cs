/*
 * Declares two immutable records: one holds camera angles, zoom and pan offsets, the other holds
 * colors and visibility flags for drawing.
 */
namespace GalriNor.App.Services.Terrain;

public sealed record TinView3dCamera(double AzimuthDegrees, double ElevationDegrees, double Zoom, double PanX, double PanY);

/// <summary>
/// As records, two styles with identical colors and flags compare equal.
/// </summary>
public sealed record TinView3dRenderStyle(
    SkiaSharp.SKColor Background,
    SkiaSharp.SKColor Mesh,
    SkiaSharp.SKColor Surface,
    SkiaSharp.SKColor Text,
    bool ShowTriangles,
    bool ShowPoints,
    bool ShowBreaklines,
    bool ShowContours);
