/*
 * Immutable record holding five numeric scale and size values for drawing.
 */
namespace App.Validation;

public sealed record DrawingScaleSettings(
    double PlotScale,
    double FieldPointFactor,
    double TextHeight,
    double CircleRadius,
    double BlockScale);
