using SkiaSharp;

namespace Core;

/// <summary>Outcome of a two-finger touch update.</summary>
/// <param name="Midpoint">Latest touch midpoint in screen coordinates.</param>
public readonly record struct GestureResult(SKPoint Midpoint, bool ViewportChanged, bool DidPan, bool DidZoom);
