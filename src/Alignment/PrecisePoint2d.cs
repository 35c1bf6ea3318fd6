namespace GalriNor.App.Models.Survey;

/// <summary>
/// A plane point in full double precision, as used by the parcel-to-monument alignment.
/// </summary>
public readonly record struct PrecisePoint2d(double X, double Y);
