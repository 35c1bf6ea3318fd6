/*
 * Rounds the X and Y of vertices on boundary-related polylines to a configured number of decimal
 * digits, keeping Z. The digit count comes from the drawing's sidecar preferences, then the
 * preferences file, then DefaultPrecision. AdjustParcelPrecision first collects every vertex that
 * would move, and only if any do it records an undo checkpoint. It then writes the vertices inside
 * a deferred update, syncs sidecar lot info per polyline, refreshes the spatial index and marks
 * the drawing dirty.
 */
using CadImport;
using Geometry;
using Subdivision;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Localization;
using GalriNor.App.Services.Parcel;
using System.Globalization;
using static System.Math;

namespace ParcelImport;

public static class ParcelPrecision
{
    public const int DefaultPrecision = 2;
    /// <summary>
    /// A vertex counts as changed only when rounding moves it by more than this amount.
    /// </summary>
    private const double Epsilon = 1e-10;

    public static readonly IReadOnlySet<string> PolylineLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        LayerNames.BorderLayer,
        LayerNames.LotNumberLayer,
        LayerNames.LotLine,
        LayerNames.PurchaseArea,
        LayerNames.RightOfWay,
        LayerNames.ExistingBoundary
    };

    /// <summary>
    /// The result holds the precision used, the number of polylines on matching layers, how many of
    /// them changed, and the number of changed vertices. When nothing changes, the drawing is left
    /// untouched, with no undo entry and no dirty flag.
    /// </summary>
    public static AdjustParcelPrecisionResult AdjustParcelPrecision(
        CadDrawing drawing,
        CadNodSidecarData? nodData,
        bool isUndoable = true,
        bool isDebug = false)
    {
        int precision = ResolvePrecisionDigits(nodData);
        List<VertexRecord> changedVertices = [];
        int affectedPolylineCount = 0;

        foreach (ScPolyline polyline in drawing.Entities.OfType<ScPolyline>())
        {
            if (!PolylineLayerNames.Contains(polyline.LayerName))
            {
                continue;
            }

            affectedPolylineCount++;
            for (int vertexIndex = 0; vertexIndex < polyline.Vertices.Count; vertexIndex++)
            {
                ScPoint original = polyline.Vertices[vertexIndex];
                ScPoint rounded = RoundPoint(original, precision);
                if (ScPoint.PreciseDistance(original, rounded) > Epsilon || Abs(original.PreciseZ - rounded.PreciseZ) > Epsilon)
                {
                    changedVertices.Add(new VertexRecord(polyline, vertexIndex, rounded));
                }
            }
        }

        if (changedVertices.Count == 0)
        {
            return new AdjustParcelPrecisionResult(precision, affectedPolylineCount, 0, 0);
        }

        // The checkpoint is taken before any vertex is written, so undo restores the unrounded
        // coordinates.
        if (isUndoable)
        {
            drawing.RecordUndoCheckpoint();
        }

        if (isDebug)
        {
            LabelFactory.EnsureLayer(drawing, AppLocalization.Settings.NodTempLayerName, AppLocalization.Settings.NodTempLineType, false);
        }

        using (drawing.BeginDeferredUpdate())
        {
            // Grouping lets lot info be synced once per polyline, after all its vertices are set.
            foreach (IGrouping<ScPolyline, VertexRecord> group in changedVertices.GroupBy(static item => item.Polyline))
            {
                foreach (VertexRecord vertex in group)
                {
                    group.Key.SetVertex(vertex.VertexIndex, vertex.RoundedPoint);
                    if (isDebug)
                    {
                        drawing.AddEntityInternal(new ScCircle(vertex.RoundedPoint, 1.0f, AppLocalization.Settings.NodTempLayerName, "PORTION", "256", -1f));
                    }
                }

                LotInfoBuilder.SyncSidecarLotInfo(nodData, group.Key);
            }
        }

        drawing.RefreshSpatialIndex();
        drawing.MarkDirty();

        return new AdjustParcelPrecisionResult(
            precision,
            affectedPolylineCount,
            changedVertices.Select(static item => item.Polyline).Distinct().Count(),
            changedVertices.Count);
    }

    /// <summary>
    /// A missing, non-numeric or negative value at one source falls through to the next one, ending
    /// at DefaultPrecision.
    /// </summary>
    public static int ResolvePrecisionDigits(CadNodSidecarData? nodData)
    {
        string? text;
        if (nodData is not null
            && PreferencesSidecar.LoadMergedPreferences(nodData, null).TryGetValue(NodHeaderConstants.UnitPrecision, out text)
            && TryParseUserPrecision(text, out int userPrecision))
        {
            return userPrecision;
        }

        return PreferencesSidecar.ReadPreferencesFile(null).TryGetValue(NodHeaderConstants.UnitPrecision, out text)
            && TryParseUserPrecision(text, out int configuredPrecision)
            ? configuredPrecision
            : DefaultPrecision;
    }

    public static ScPoint RoundPoint(ScPoint point, int userPrecision) =>
        new(RoundValue(point.PreciseX, userPrecision), RoundValue(point.PreciseY, userPrecision), point.PreciseZ);

    /// <summary>
    /// Rounds in two steps: first as a double to one extra digit, then as a decimal parsed from
    /// invariant text to the target digits, rounding halves to even. Example: 2.675 at precision 2
    /// formats as "2.675", and decimal rounding of that exact midpoint gives 2.68. Values outside
    /// decimal's range make decimal.Parse throw.
    /// </summary>
    public static double RoundValue(double value, int userPrecision)
    {
        double intermediate = Round(value, userPrecision + 1, MidpointRounding.ToEven);
        string text = intermediate.ToString($"F{userPrecision + 1}", CultureInfo.InvariantCulture);
        return (double)Round(decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture), userPrecision, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Accepted values are capped at 12, so "15" becomes 12. On failure, precision is set to
    /// DefaultPrecision.
    /// </summary>
    private static bool TryParseUserPrecision(string? text, out int precision)
    {
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= 0)
        {
            precision = Clamp(value, 0, 12);
            return true;
        }

        precision = DefaultPrecision;
        return false;
    }

    /// <summary>
    /// Changes are queued during the scan so nothing is edited until it is known at least one
    /// vertex moves.
    /// </summary>
    private sealed record VertexRecord(ScPolyline Polyline, int VertexIndex, ScPoint RoundedPoint);
}

/// <summary>
/// The boundary layers whose polylines ParcelPrecision rounds. File-local, so it does not clash
/// with the GNSS project layout class of the same name.
/// </summary>
file static class LayerNames
{
    /// <summary>
    /// Each layer name is the constant's own name, except LotLine, which comes from
    /// DrawingLayerNames.
    /// </summary>
    public const string BorderLayer = nameof(BorderLayer);
    public const string LotNumberLayer = nameof(LotNumberLayer);
    public const string LotLine = DrawingLayerNames.LotLine;
    public const string PurchaseArea = nameof(PurchaseArea);
    public const string RightOfWay = nameof(RightOfWay);
    public const string ExistingBoundary = nameof(ExistingBoundary);
}
