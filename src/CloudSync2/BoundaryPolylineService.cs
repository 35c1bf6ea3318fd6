using CadImport;
using Collections;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Geometry;

namespace CloudSync2;

/// <summary>
/// 検出した外周を閉じたPOLY線として出力レイヤーへ保存し、同一レイヤーへの重複保存を防ぐ。<br />
/// EN: Saves a detected outer boundary as a closed POLY entity on the output layer and prevents
/// saving the same boundary twice on that layer.
/// <para>
/// ZH: 将检测到的外周保存为输出图层上的闭合 POLY 图元，并防止在同一图层重复保存。
/// </para>
/// </summary>
public sealed class BoundaryPolylineService
{
    /// <summary>Marker stored in XData to identify saved boundary polylines.</summary>
    public const string BoundaryMarker = "SeltaNo.BoundaryPline";

    private readonly BoundaryDetector _boundaryDetectionService;

    public BoundaryPolylineService() : this(new BoundaryDetector())
    {
    }

    public BoundaryPolylineService(BoundaryDetector boundaryDetectionService)
    {
        _boundaryDetectionService = boundaryDetectionService;
    }

    public BoundaryRequest CreateDetectionContext(CadDrawing document, double clearance, CancellationToken cancellationToken = default)
    {
        return _boundaryDetectionService.CollectVisibleSegments(document, new BoundaryDetectionOptions(clearance), cancellationToken);
    }

    public BoundaryDetectionResult DetectBoundary(
        BoundaryRequest gaps,
        ScPoint startPoint,
        CancellationToken cancellationToken = default)
    {
        return _boundaryDetectionService.FindBoundaryAt(gaps, startPoint, cancellationToken);
    }

    public BoundaryPolylineResult CreateBoundaryPolyline(
        CadDrawing document,
        ScPoint startPoint,
        BoundaryPolylineOptions options,
        CancellationToken cancellationToken = default)
    {
        // The drawing's gap tolerance is used both for collecting segments here and for the
        // duplicate threshold later.
        BoundaryRequest gaps = CreateDetectionContext(document, document.BoundaryGapTolerance, cancellationToken);
        BoundaryDetectionResult detection = DetectBoundary(gaps, startPoint, cancellationToken);
        return CreatePolylineFromBoundary(document, detection, options);
    }

    public BoundaryPolylineResult CreatePolylineFromBoundary(
        CadDrawing document,
        BoundaryDetectionResult detection,
        BoundaryPolylineOptions options)
    {
        // Fewer than three vertices cannot enclose an area, so nothing is written.
        if (!detection.Success || detection.Vertices.Count < 3)
        {
            return BoundaryPolylineResult.Failure();
        }

        string layerName = options.ResolveLayerName(document);
        // The layer is ensured before the duplicate check and stays created even when saving is
        // then refused.
        LayerStandards.GetOrCreateLayer(document, layerName);

        if (options.PreventDuplicateBoundary &&
            HasSameBoundaryPolyline(document.Entities, detection.Vertices, layerName, document.BoundaryGapTolerance))
        {
            return new BoundaryPolylineResult(
                false,
                "同じ外周線が既に同一レイヤーにあるため保存しませんでした。 / 同一レイヤーに同じ外周線が既に存在するため保存しませんでした。 / Boundary polyline already exists.",
                DuplicatePrevented: true);
        }

        var polyline = new ScPolyline(
            detection.Vertices,
            layerName,
            options.OutputColorName,
            options.OutputLineTypeName,
            options.OutputLineWeight,
            isClosed: true);

        ApplyBoundaryXData(polyline, layerName);
        document.AddEntitiesWithUndo(new[] { polyline }, "保存外周POLYLINE / Save Boundary POLYLINE / 外周ポリライン保存");
        return new BoundaryPolylineResult(true, "保存外周POLYLINEを追加しました。 / Boundary polyline saved. / 外周ポリラインを保存しました。", polyline);
    }

    private static void ApplyBoundaryXData(ScPolyline polyline, string layerName)
    {
        // The existing XData is cloned and extended, then set back, rather than edited in place on
        // the entity.
        CadXData xData = polyline.XData.Clone();
        xData.ApplicationName = LayerPlan.BoundaryMetadataApplicationName;
        xData.Items.Add(CadXDataItem.FromString(BoundaryMarker));
        xData.Items.Add(CadXDataItem.FromString(layerName));
        polyline.SetXData(xData);
    }

    private static bool HasSameBoundaryPolyline(
        IEnumerable<ScEntity> entities,
        IReadOnlyList<ScPoint> vertices,
        string outputLayerName,
        double tolerance)
    {
        // The floor keeps the test from collapsing to an exact match when the drawing tolerance is
        // zero or negative; area is compared against threshold squared because it is in squared
        // units, e.g. threshold 0.5 allows an area gap of 0.25.
        double threshold = Math.Max(tolerance, 0.01f);
        double targetArea = Math.Abs(GeometryOps.SignedArea(vertices));
        ScPoint targetCentroid = Centroid(vertices);

        foreach (ScPolyline polyline in entities.OfType<ScPolyline>())
        {
            // Layer names compare case-insensitively, so "Boundary" and "BOUNDARY" are treated as
            // one layer.
            if (!polyline.IsClosed || !polyline.LayerName.Equals(outputLayerName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only polylines carrying the boundary marker count, so a user-drawn closed polyline
            // with the same shape does not block saving.
            if (!IsBoundaryPolyline(polyline) || polyline.Vertices.Count != vertices.Count)
            {
                continue;
            }

            // Cheap area and centroid checks run before SameRing, which tries every start offset
            // in both directions and so costs up to count squared distance checks.
            if (Math.Abs(Math.Abs(GeometryOps.SignedArea(polyline.Vertices)) - targetArea) > threshold * threshold)
            {
                continue;
            }

            if (ScPoint.PreciseDistance(Centroid(polyline.Vertices), targetCentroid) > threshold)
            {
                continue;
            }

            if (SameRing(polyline.Vertices, vertices, threshold))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsBoundaryPolyline(ScPolyline polyline)
    {
        // Code 1000 is the DXF XData string group code, matching the items added by
        // CadXDataItem.FromString in ApplyBoundaryXData.
        return polyline.XData.Items.Any(static item =>
            item.Code == 1000 &&
            string.Equals(item.StringValue, BoundaryMarker, StringComparison.Ordinal));
    }

    private static bool SameRing(
        IReadOnlyList<ScPoint> left,
        IReadOnlyList<ScPoint> right,
        double tolerance)
    {
        if (left.Count != right.Count || left.Count == 0)
        {
            return false;
        }

        // Rings may start at any vertex, so each vertex of left within tolerance of right[0] is
        // tried as the alignment point.
        for (int offset = 0; offset < left.Count; offset++)
        {
            if (ScPoint.PreciseDistance(left[offset], right[0]) > tolerance)
            {
                continue;
            }

            // Both directions are tried so the same outline drawn clockwise and counter-clockwise
            // counts as a duplicate.
            if (SameSequenceFromOffset(left, right, offset, 1, tolerance) ||
                SameSequenceFromOffset(left, right, offset, -1, tolerance))
            {
                return true;
            }
        }

        return false;
    }

    private static bool SameSequenceFromOffset(
        IReadOnlyList<ScPoint> source,
        IReadOnlyList<ScPoint> target,
        int offset,
        int step,
        double tolerance)
    {
        int count = source.Count;
        for (int index = 0; index < target.Count; index++)
        {
            // With step -1 the remainder can be negative in C#, e.g. offset 0, index 1, count 4
            // gives -1, which the next check wraps to 3.
            int sourceIndex = (offset + index * step) % count;
            if (sourceIndex < 0)
            {
                sourceIndex += count;
            }

            if (ScPoint.PreciseDistance(source[sourceIndex], target[index]) > tolerance)
            {
                return false;
            }
        }

        return true;
    }

    private static ScPoint Centroid(IReadOnlyList<ScPoint> vertices)
    {
        // An empty list yields the origin instead of dividing by zero.
        if (vertices.Count == 0)
        {
            return new ScPoint(0, 0);
        }

        double x = 0;
        double y = 0;
        foreach (ScPoint vertex in vertices)
        {
            x += vertex.PreciseX;
            y += vertex.PreciseY;
        }

        return new ScPoint(x / vertices.Count, y / vertices.Count);
    }
}

public readonly record struct BoundingBox(double MinX, double MinY, double MaxX, double MaxY)
{
    public double CenterX => (MinX + MaxX) / 2.0;

    public double CenterY => (MinY + MaxY) / 2.0;

    public double Width => MaxX - MinX;

    public double Height => MaxY - MinY;
}

public sealed record AreaPerimeter(double Area, double Perimeter);
