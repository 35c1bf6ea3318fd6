using GalriNor.App.CAD.Entities;

namespace App.Validation
{
    /// <summary>
    /// Input of <see cref="PolylineValidator.BuildReport(ValidationInput)"/>; immutable.
    /// </summary>
    /// <param name="Polylines">All polylines that survived the load (read-only).</param>
    /// <param name="LayerCounts">Per-layer polyline counts.</param>
    /// <param name="Values">Aggregated named values.</param>
    /// <param name="DrawingDirectory">Drawing directory (for diagnostics).</param>
    /// <param name="DrawingName">Drawing file name.</param>
    /// <param name="HasBoundaryTd">Whether the boundary TD data was present.</param>
    /// <param name="HasBlockTd">Whether the block TD data was present.</param>
    /// <param name="HasConsoBdry">Whether the consolidated boundary data was present.</param>
    /// <param name="HasBoundaryOverlays">Whether the boundary overlays were present.</param>
    public sealed record class ValidationInput(
        System.Collections.Generic.IReadOnlyList<GalriNor.App.CAD.Entities.ScPolyline> Polylines,
        System.Collections.Generic.IReadOnlyDictionary<string, int> LayerCounts,
        System.Collections.Generic.IReadOnlyDictionary<string, string> Values,
        string DrawingDirectory,
        string DrawingName,
        bool HasBoundaryTd,
        bool HasBlockTd,
        bool HasConsoBdry,
        bool HasBoundaryOverlays);
}
