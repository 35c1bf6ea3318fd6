using GalriNor.App.CAD.Entities;

namespace Boundary;

/// <summary>
/// A boundary polyline together with the lot, block and claimant text found for it.
/// </summary>
public sealed record PolylineAnnotation(
    ScPolyline Polyline,
    string LayerName,
    string LotNumber,
    string Claimant,
    string BlockNumber,
    string Context);
