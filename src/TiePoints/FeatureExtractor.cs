/*
 * Turns drawing entities into SurveyLotRecord features for KML export. Extract picks candidates by
 * export scope, then converts each one through TryCreateFeature. Polylines are flattened into
 * point lists. Lines, circles, arcs and text are accepted only when open geometry is included.
 * Every skipped entity adds one warning. Lot number, claimant and lot type come from trimmed XData
 * strings or layer-name keywords, and closed polygons get a shoelace area.
 */
namespace TiePoints;

using CadImport;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using System.Linq;

/// <summary>
/// Collects CAD lot features and their attributes.
/// </summary>
public sealed class FeatureExtractor
{
    /// <summary>
    /// Features come back in candidate order. The out warnings list is the same list filled during
    /// conversion, and it is returned even when empty.
    /// </summary>
    public IReadOnlyList<SurveyLotRecord> Extract(CadDrawing drawing, KmlExportOptions options, out IReadOnlyList<string> warnings)
    {
        var messages = new List<string>();
        var candidates = SelectCandidates(drawing, options);
        var features = new List<SurveyLotRecord>();

        foreach (var entity in candidates)
        {
            // Both conversion paths set a non-null feature whenever they return true, so the null
            // check only satisfies nullable analysis.
            if (TryCreateFeature(entity, options, messages, out var feature) && feature != null)
            {
                features.Add(feature);
            }
        }

        warnings = messages;
        return features;
    }

    /// <summary>
    /// For Local scope, a non-empty selection is used as is, unfiltered. Otherwise Local, Remote
    /// and unknown scopes keep visible closed lot polygons, Backup keeps visible entities on
    /// options.LayerName (case-insensitive), and Cache keeps every visible entity. The query is
    /// lazy and runs in Extract's loop.
    /// </summary>
    private static IEnumerable<ScEntity> SelectCandidates(CadDrawing drawing, KmlExportOptions options)
        => options.Scope switch
        {
            KmlExportScope.Local => drawing.Selection.SelectedEntities.Count > 0
                ? drawing.Selection.SelectedEntities
                : drawing.VisibleEntities.Where(entity => IsClosedLotPolygon(entity)),

            KmlExportScope.Remote => drawing.VisibleEntities.Where(entity
                => IsClosedLotPolygon(entity)),

            KmlExportScope.Backup => drawing.VisibleEntities.Where(entity
                => entity.LayerName.Equals(options.LayerName, StringComparison.OrdinalIgnoreCase)),

            KmlExportScope.Cache => drawing.VisibleEntities,

            _ => drawing.VisibleEntities.Where(entity
                => IsClosedLotPolygon(entity)),
        };

    /// <summary>
    /// Polylines are always sent to TryCreatePolylineFeature, which writes its own warnings. Other
    /// supported types match only when IncludeOpenGeometry is set. Anything unmatched falls through
    /// to the generic warning naming its type and layer.
    /// </summary>
    private static bool TryCreateFeature(ScEntity entity, KmlExportOptions options, List<string> warnings, out SurveyLotRecord? feature)
    {
        feature = null;
        switch (entity)
        {
            case ScPolyline polyline:
                return TryCreatePolylineFeature(polyline, options, warnings, out feature);

            case ScLine line when options.IncludeOpenGeometry:
                // A line becomes an open two-point feature, so it gets no area.
                feature = CreateFeature(line, StringTable.aUy(), [line.Start, line.End], false);
                return true;

            case ScCircle circle when options.IncludeOpenGeometry:
                feature = CreateFeature(circle, StringTable.Vx(), CircleToPoints(circle), false);
                return true;

            case ScArc arc when options.IncludeOpenGeometry:
                feature = CreateFeature(arc, StringTable.ni(), ArcToPoints(arc), false);
                return true;

            case ScText text when options.IncludeOpenGeometry:
                feature = CreateFeature(text, StringTable.Ky(), [text.InsertionPoint], false);
                return true;
        }

        warnings.Add($"{StringTable.cEr()}{entity.GetType().Name}{StringTable.Cxz()}{entity.LayerName}{StringTable.cek()}");
        return false;
    }

    private static bool TryCreatePolylineFeature(ScPolyline polyline, KmlExportOptions options, List<string> warnings, out SurveyLotRecord? feature)
    {
        feature = null;
        if (polyline.Vertices.Count < 2)
        {
            warnings.Add($"Skipped polyline on layer '{polyline.LayerName}' because it has fewer than 2 vertices.");
            return false;
        }

        // A polyline flagged closed but with only 2 vertices counts as open, so it is skipped when
        // open geometry is off.
        var isClosed = polyline.IsClosed && polyline.Vertices.Count >= 3;
        if (!isClosed && !options.IncludeOpenGeometry)
        {
            warnings.Add($"Skipped open polyline on layer '{polyline.LayerName}' because open-geometry inclusion is off.");
            return false;
        }

        var points = new List<ScPoint>();
        // Adjacent segments share an endpoint, so only the first non-empty segment contributes its
        // start point. For segments [A,B] and [B,C] the result is A,B,C.
        for (var segmentIndex = 0; segmentIndex < polyline.SegmentCount; segmentIndex++)
        {
            var segmentPoints = polyline.GetSegmentPoints(segmentIndex);
            if (segmentPoints.Count == 0)
            {
                continue;
            }

            if (points.Count == 0)
            {
                points.Add(segmentPoints[0]);
            }

            for (var pointIndex = 1; pointIndex < segmentPoints.Count; pointIndex++)
            {
                points.Add(segmentPoints[pointIndex]);
            }
        }

        // Appending the first point closes the ring, which ComputeArea needs so its last edge
        // returns to the start.
        if (isClosed && points.Count > 0)
        {
            points.Add(points[0]);
        }

        // Empty segments can leave fewer points than the vertex count suggested.
        if (points.Count < 2)
        {
            warnings.Add($"Skipped polyline on layer '{polyline.LayerName}' because it did not flatten to at least 2 points.");
            return false;
        }

        feature = CreateFeature(polyline, isClosed ? StringTable.aub() : StringTable.aKa(), points, isClosed);
        return true;
    }

    private static SurveyLotRecord CreateFeature(
        ScEntity entity,
        string entityType,
        IReadOnlyList<ScPoint> points,
        bool isClosed)
    {
        // Area is filled only for closed features. Open ones get null, not zero.
        var (lotNumber, claimantName, lotType) = ReadLotAttributes(entity);
        return new SurveyLotRecord
        {
            Entity = entity,
            EntityType = entityType,
            LayerName = entity.LayerName,
            LotNumber = lotNumber,
            ClaimantName = claimantName,
            LotType = lotType,
            Area = isClosed ? ComputeArea(points) : null,
            Points = points,
            IsClosedPolygon = isClosed,
        };
    }

    /// <summary>
    /// Only XData items with code 1000 and a non-blank string are used, trimmed and in their stored
    /// order. The lot number is the first tagged value, else the first value containing a lot
    /// keyword (whole value, untrimmed of any prefix), else empty. The claimant is the first tagged
    /// value, else the second value by position, so values ["X","Y"] with no tags give "Y".
    /// </summary>
    private static (string LotNumber, string ClaimantName, string LotType) ReadLotAttributes(ScEntity entity)
    {
        var values = entity.XData.Items
            .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Select(item => item.StringValue.Trim())
            .ToList();
        var lotNumber = FindTaggedValue(values, "LN", "LOT", "LOTNUM", "LOTNUMBER")
            ?? values.FirstOrDefault(HasLotKeyword) ?? string.Empty;
        var claimantName = FindTaggedValue(values, "CN", "CLAIMANT", "AUTH", "AUTHNAME")
            ?? (values.Count >= 2 ? values[1] : string.Empty);
        // The first value containing any of the three markers becomes the lot type as a whole
        // string. Layer-name checks run only if none match.
        var lotType = values.FirstOrDefault(value =>
            value.Contains(StringTable.eaH(), StringComparison.OrdinalIgnoreCase) ||
            value.Contains(StringTable.BhH(), StringComparison.OrdinalIgnoreCase) ||
            value.Contains(StringTable.jJ(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(lotType))
        {
            // The layer checks run in a fixed order and the first hit wins. If none hit, the lot
            // type stays empty.
            if (entity.LayerName.Contains(StringTable.cen(), StringComparison.OrdinalIgnoreCase))
            {
                lotType = StringTable.jF();
            }
            else if (entity.LayerName.Contains(StringTable.brf(), StringComparison.OrdinalIgnoreCase))
            {
                lotType = StringTable.jI();
            }
            else if (entity.LayerName.Contains(StringTable.ceO(), StringComparison.OrdinalIgnoreCase))
            {
                lotType = StringTable.jJ();
            }
        }

        return (lotNumber, claimantName, lotType);
    }

    /// <summary>
    /// The outer loop walks values, so the earliest value matching any key wins regardless of key
    /// order. Returns null when nothing matches, letting the caller's fallback apply.
    /// </summary>
    private static string? FindTaggedValue(IEnumerable<string> values, params string[] keys)
    {
        foreach (var value in values)
        {
            foreach (var key in keys)
            {
                if (value.StartsWith(key + StringTable.BbC(), StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith(key + StringTable.Bbe(), StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the key and the one separator character after it, then trims. For key
                    // "LN", the text from index 3 onward is kept.
                    return value[(key.Length + 1)..].Trim();
                }
            }
        }

        return null;
    }

    private static bool HasLotKeyword(string value)
        => value.Contains(StringTable.CNe(), StringComparison.OrdinalIgnoreCase) ||
           value.Contains(StringTable.ceo(), StringComparison.OrdinalIgnoreCase) ||
           value.Contains(StringTable.brf(), StringComparison.OrdinalIgnoreCase) ||
           value.Contains(StringTable.ceO(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Layer-name keywords that mark a closed polyline as a lot polygon during candidate selection.
    /// </summary>
    private static readonly string[] LotLayerKeywords = new string[]
    {
        StringTable.ceP(),
        StringTable.CNe(),
        StringTable.cep(),
        StringTable.cen(),
        StringTable.brf(),
        StringTable.ceO(),
    };

    /// <summary>
    /// Unlike TryCreatePolylineFeature, this checks no vertex count, so a closed 2-vertex polyline
    /// can be selected and later be treated as open.
    /// </summary>
    private static bool IsClosedLotPolygon(ScEntity entity)
    {
        if (entity is not ScPolyline polyline ||
            !polyline.IsClosed)
        {
            return false;
        }

        return LotLayerKeywords.Any(keyword => entity.LayerName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Samples 37 points at 10° steps. Step 36 lands at 2π and repeats the first point, so the ring
    /// is closed. Z is always 0, and circles are passed as not closed, so they get no area.
    /// </summary>
    private static IReadOnlyList<ScPoint> CircleToPoints(ScCircle circle)
    {
        var points = new List<ScPoint>();
        for (var step = 0; step <= 36; step++)
        {
            var angle = 2d * Math.PI * step / 36d;
            points.Add(new ScPoint(
                circle.Center.PreciseX + Math.Cos(angle) * circle.Radius,
                circle.Center.PreciseY + Math.Sin(angle) * circle.Radius,
                0d));
        }

        return points;
    }

    private static IReadOnlyList<ScPoint> ArcToPoints(ScArc arc)
    {
        var points = new List<ScPoint>();
        // Uses one step per 10° of sweep, rounded up, with at least 8. A 95° sweep gives 10 steps
        // and 11 points, while 45° gives 8. A negative sweep runs clockwise but still counts steps
        // from its absolute size.
        var steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(arc.SweepAngleDegrees) / 10d));
        for (var step = 0; step <= steps; step++)
        {
            var angle = (arc.StartAngleDegrees + arc.SweepAngleDegrees * step / steps) * Math.PI / 180d;
            points.Add(new ScPoint(
                arc.Center.PreciseX + Math.Cos(angle) * arc.Radius,
                arc.Center.PreciseY + Math.Sin(angle) * arc.Radius,
                0d));
        }

        return points;
    }

    /// <summary>
    /// Shoelace formula over a ring whose last point repeats the first. Under 4 points (a triangle
    /// plus its closing point) returns 0. A unit square (0,0),(1,0),(1,1),(0,1),(0,0) sums
    /// 0+1+1+0=2, giving area 1. Abs makes winding direction irrelevant.
    /// </summary>
    private static double ComputeArea(IReadOnlyList<ScPoint> points)
    {
        if (points.Count < 4)
        {
            return 0d;
        }

        var sum = 0d;
        for (var index = 0; index < points.Count - 1; index++)
        {
            sum += points[index].PreciseX * points[index + 1].PreciseY - points[index + 1].PreciseX * points[index].PreciseY;
        }

        return Math.Abs(sum) / 2d;
    }
}
