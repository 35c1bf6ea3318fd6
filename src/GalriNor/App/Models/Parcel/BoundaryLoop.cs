/*
 * Pairs a boundary loop's list of points with its area.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Models.Parcel;

public sealed record BoundaryLoop(IReadOnlyList<ScPoint> Points, double Area);
