/*
 * Compass heading in degrees, with a poor-accuracy flag that defaults to false.
 */
namespace ParcelImport;

public sealed record HeadingReading(double HeadingDegrees, bool IsAccuracyPoor = false);
