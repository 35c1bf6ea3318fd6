/*
 * Positional record carrying a created breakline's polyline, point count, closed, tinable, layer
 * and RebuiltSurface values.
 */
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.CAD.Commands;

public sealed record CreateBreaklineResult(
    ScPolyline Polyline,
    int PointCount,
    bool IsClosed,
    bool Tinable,
    string LayerName,
    bool RebuiltSurface);
