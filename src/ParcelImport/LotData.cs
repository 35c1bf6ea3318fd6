using GalriNor.App.CAD.Entities;

namespace ParcelImport;

/// <summary>
/// A resultant lot with its number and outline.
/// </summary>
/// <param name="LotNumber">The lot identifier.</param>
/// <param name="Polyline">The lot outline.</param>
public sealed record LotData(
  string LotNumber,
  ScPolyline Polyline
);
