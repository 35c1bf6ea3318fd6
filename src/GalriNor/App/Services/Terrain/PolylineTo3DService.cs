// ------------------------------------------------------------------
// خدمة تحويل Polyline إلى 3D Polyline
// تضبط ارتفاع Z لجميع الرؤوس وتحافظ على حالة الإغلاق (Close/Open) عند الإنشاء والإلحاق.
// ------------------------------------------------------------------

using System;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

namespace GalriNor.App.Services.Terrain;

/// <summary>
/// خيارات تحويل الخط الثنائي البعد إلى خط ثلاثي الأبعاد بارتفاع ثابت.
/// </summary>
public sealed record PolylineTo3DOptions(double ZValue, bool MakeTinable, string LayerName);

/// <summary>
/// نتيجة عملية التحويل إلى 3D.
/// </summary>
public sealed record PolylineTo3DResult(ScPolyline Polyline, int PointCount, bool IsClosed, bool Tinable, string LayerName);

/// <summary>
/// تحويل Polyline ثنائي البعد إلى Polyline ثلاثي الأبعاد بقيمة Z ثابتة.
/// </summary>
public sealed class PolylineTo3DService
{
    /// <summary>
    /// Fallback layer used when the options give a blank layer name; NormalizeLayer substitutes it
    /// before validation.
    /// </summary>
    public const string TinBoundaryLayer = "TIN_Boundary";

    /// <summary>
    /// Flattens every point to options.ZValue, keeping each X and Y, and lets the caller choose
    /// whether the new polyline is closed.
    /// </summary>
    public PolylineTo3DResult CreateFromPoints(CadDrawing drawing, System.Collections.Generic.IEnumerable<ScPoint> points, PolylineTo3DOptions options, bool closed)
    {
        // Select is lazy, so the points are read only once, when CreateCore materializes them with
        // ToList.
        var normalized = System.Linq.Enumerable.Select(points, p => new ScPoint(p.PreciseX, p.PreciseY, options.ZValue));
        return CreateCore(drawing, normalized, options, closed, "PolylineTo3D", "جدار الرماد الثابت");
    }

    /// <summary>
    /// Passes the points through untouched, so each vertex keeps its own Z; only the summary text
    /// stored in the extended data differs from CreateFromPoints.
    /// </summary>
    public PolylineTo3DResult CreateFromPointsKeepingZ(CadDrawing drawing, System.Collections.Generic.IEnumerable<ScPoint> points, PolylineTo3DOptions options, bool closed)
        => CreateCore(drawing, points, options, closed, "PolylineTo3D", "Static ash wall");

    /// <summary>
    /// Same Z flattening as CreateFromPoints, but the open or closed state comes from the source
    /// polyline's IsClosed.
    /// </summary>
    public PolylineTo3DResult CreateFromPolyline(CadDrawing drawing, ScPolyline polyline, PolylineTo3DOptions options)
    {
        var normalized = System.Linq.Enumerable.Select(polyline.Vertices, p => new ScPoint(p.PreciseX, p.PreciseY, options.ZValue));
        return CreateCore(drawing, normalized, options, polyline.IsClosed, "PolylineTo3D", "تحويل خط ثنائي إلى ثلاثي الأبعاد");
    }

    /// <summary>
    /// Idempotent: the layer is created with colour FF8A65 and a Continuous line type only when it
    /// is missing, and only then is the drawing marked dirty.
    /// </summary>
    public void EnsureLayer(CadDrawing drawing, string layerName)
    {
        var normalized = NormalizeLayer(layerName);
        if (drawing.Layers.Get(normalized) != null) return;
        drawing.Layers.Add(new CadLayer(normalized, "FF8A65", "Continuous", -1));
        drawing.MarkDirty();
    }

    /// <summary>
    /// Order matters: the layer name is validated and the point count is checked before any layer
    /// or entity is added, so a failing call leaves the drawing unchanged.
    /// </summary>
    private PolylineTo3DResult CreateCore(CadDrawing drawing, System.Collections.Generic.IEnumerable<ScPoint> points, PolylineTo3DOptions options, bool closed, string commandName, string summary)
    {
        var layerName = NormalizeLayer(options.LayerName);
        var pointList = System.Linq.Enumerable.ToList(points);
        // For example, a single input point throws here, and no layer or polyline is added.
        if (pointList.Count < 2) throw new InvalidOperationException("A 2D polyline requires at least two points.");
        EnsureLayer(drawing, layerName);
        var polyline = new ScPolyline(pointList, layerName, "White", "Continuous", -1, closed);
        polyline.SetXData(BuildXData(options, commandName, summary));
        drawing.AddEntityWithUndo(polyline);
        // IsClosed is read back from the created polyline, while Tinable only echoes the option.
        return new PolylineTo3DResult(polyline, pointList.Count, polyline.IsClosed, options.MakeTinable, layerName);
    }

    /// <summary>
    /// Builds seven tagged string items; Z uses the invariant culture, so 12.5 is always written as
    /// "12.5" whatever the local decimal separator, and the creation stamp uses local time.
    /// </summary>
    private static CadXData BuildXData(PolylineTo3DOptions options, string commandName, string summary)
    {
        return new CadXData
        {
            ApplicationName = global::Localization.StringTable.TinXDataAppName(),
            Items = new System.Collections.Generic.List<CadXDataItem>(7)
            {
                CadXDataItem.FromString($"SCSA_TIN_TINABLE={options.MakeTinable}"),
                CadXDataItem.FromString("SCSA_TIN_KIND=POLYLINE3D"),
                CadXDataItem.FromString("SCSA_TIN_Z=" + options.ZValue.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                CadXDataItem.FromString("TIN_TYPE=3DPOLYLINE"),
                CadXDataItem.FromString("TIN_METHOD=" + summary),
                CadXDataItem.FromString("SCSA_TIN_COMMAND=" + commandName),
                CadXDataItem.FromString($"TIN_CREATED_AT={DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            }
        };
    }

    /// <summary>
    /// A blank name falls back to TIN_Boundary and other names are trimmed; any result that
    /// IsValidTinName rejects throws.
    /// </summary>
    private static string NormalizeLayer(string layerName)
    {
        var normalized = string.IsNullOrWhiteSpace(layerName) ? TinBoundaryLayer : layerName.Trim();
        if (!TinSurfaceService.IsValidTinName(normalized))
            throw new InvalidOperationException("Invalid layer name: " + normalized);

        return normalized;
    }
}
