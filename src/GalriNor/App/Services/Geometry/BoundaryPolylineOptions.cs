using CadImport;
using GalriNor.App.CAD.Entities;

namespace GalriNor.App.Services.Geometry;

/// <summary>
/// 外周保存時の出力レイヤーと線スタイルを明示する。<br />
/// EN: Defines where the generated outer boundary should be written and which visual style to use.
/// <para>
/// ZH: 指定生成后外周线的输出图层与图线样式。
/// </para>
/// </summary>
public sealed record BoundaryPolylineOptions(
    string OutputLayerName,
    string OutputColorName = "ByLayer",
    string OutputLineTypeName = "Continuous",
    float OutputLineWeight = -1,
    bool PreventDuplicateBoundary = true)
{
    /// <summary>
    /// A blank or whitespace-only name falls back to the drawing's current layer; otherwise
    /// surrounding spaces are trimmed so " Parcels " and "Parcels" resolve to the same layer.
    /// </summary>
    public string ResolveLayerName(CadDrawing document)
    {
        return string.IsNullOrWhiteSpace(OutputLayerName)
            ? document.CurrentLayerName
            : OutputLayerName.Trim();
    }
}

public sealed record BoundaryPolylineResult(
    bool Success,
    string Message,
    ScPolyline? Polyline = null,
    bool DuplicatePrevented = false)
{
    /// <summary>
    /// The failure result always carries no polyline and is never marked as a prevented duplicate.
    /// </summary>
    public static BoundaryPolylineResult Failure()
    {
        return new BoundaryPolylineResult(false, "外周を検出できませんでした。 / Boundary not detected.", null, false);
    }
}
