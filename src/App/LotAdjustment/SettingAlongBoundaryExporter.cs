/*
 * Builds setout traverse rows by pairing station circles with boundary-point circles on a shared
 * marker layer, then records them in the document sidecar and an optional JSON file beside the
 * drawing. Markers carry a reference string in application XData; a two-character-prefixed serial
 * ties a station to its boundary points. Export first flattens lot polylines into deduplicated
 * vertices, then for each station/boundary pair computes azimuth and distance and labels the
 * boundary point with the lot vertex it lies on. InitializeDrawing or AddSetoutCircle prepare the
 * layer and sidecar flag, and Export reads the same setup values that size the markers.
 */
using System.Globalization;
using System.Text.Json;
using CadImport;
using Localization;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

/// <summary>
/// Places setout markers along lot boundaries and exports the resulting traverse rows.
/// </summary>
public sealed class SettingAlongBoundaryExporter
{
    public const string SettingAlongBdryTag = "SettingAlongBdry";
    public const string SourceFilePath = "C:\\Seltano_shared\\SeltaNo\\SettingAlongBdry.cs";
    public const string SetAlongBdryTag = "SetAlongBdry";
    public const string ResultantLotTag = "ResultantLot";
    public const string BoundarySetoutTag = "BoundarySetout";
    public const string SettingAlongBdryLabel = "SettingAlongBdry";
    /// <summary>
    /// Shared coordinate tolerance in drawing units, used for vertex deduplication, for matching
    /// points to lot vertices and as the minimum marker radius.
    /// </summary>
    private const double TOLERANCE = 0.001;
    private static readonly JsonSerializerOptions JSONOPT = new() { WriteIndented = true };

    /// <summary>
    /// Idempotent setup: repeated calls only re-apply the layer properties and the sidecar flag.
    /// </summary>
    public void InitializeDrawing(CadDrawing pCAD, CadNodSidecarData doc)
    {
        ArgumentNullException.ThrowIfNull(pCAD);
        ArgumentNullException.ThrowIfNull(doc);
        EnsureSetoutLayer(pCAD);
        EnsureFlag(doc);
    }

    /// <summary>
    /// Radius comes from SIZE, so it follows the current scale and diameter setup values; the
    /// returned circle is tagged but this method does not add it to pCAD.Entities.
    /// </summary>
    public ScCircle AddSetoutCircle(CadDrawing pCAD, CadNodSidecarData doc, ScPoint center, string vertexRef)
    {
        ArgumentNullException.ThrowIfNull(pCAD);
        ArgumentNullException.ThrowIfNull(doc);
        EnsureSetoutLayer(pCAD);
        var marker = new ScCircle(center, SIZE(doc), StringTable.CachedText12409(), StringTable.CachedText8887(), StringTable.CachedText8883(), 0f);
        marker.SetXData(new CadXData
        {
            ApplicationName = StringTable.CachedText9261(),
            Items =
            [
                CadXDataItem.FromString(vertexRef)
            ]
        });
        return marker;
    }

    /// <summary>
    /// Returns one more than the highest serial among station markers, or 1 when none parse;
    /// duplicate or gapped serials are ignored because only the maximum matters.
    /// </summary>
    public int NextLotNumber(CadDrawing pCAD)
    {
        ArgumentNullException.ThrowIfNull(pCAD);
        var maxSerial = 0;
        foreach (var marker in pCAD.Entities.OfType<ScCircle>()
                     .Where(static marker => marker.LayerName.Equals(StringTable.CachedText12409(), StringComparison.OrdinalIgnoreCase)))
        {
            var vertexRef = GetAppXDataText(marker);
            if (vertexRef is null ||
                !vertexRef.StartsWith(StringTable.CachedText12410(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Drops the first two characters of the reference and parses the rest; a reference
            // whose tail is not an invariant integer is skipped rather than failing.
            if (int.TryParse(
                    vertexRef[2..],
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var serial))
            {
                maxSerial = Math.Max(maxSerial, serial);
            }
        }
        return maxSerial + 1;
    }

    public SettingAlongBoundaryExportResult Export(CadDrawing pCAD, CadNodSidecarData doc, string? activeDocumentPath)
    {
        ArgumentNullException.ThrowIfNull(pCAD);
        ArgumentNullException.ThrowIfNull(doc);
        // Precision adjustment runs before any coordinates are read, so every distance and
        // coordinate below uses the adjusted values.
        ParcelPrecision.AdjustParcelPrecision(pCAD, doc, true, false);
        EnsureFlag(doc);
        var setupValues = SidecarStore.CollectStringValues(doc, StringTable.CachedText1635());
        var targetDescription = ReadString(setupValues, StringTable.CachedText10115(), StringTable.CachedText10117());
        var pointDescription = ReadString(setupValues, StringTable.CachedText10118(), StringTable.CachedText10120());
        var resultantPoints = CollectLotVertices(pCAD);
        Collect(pCAD, out var markedPoints, out var boundaryPoints);
        var rows = new List<TraverseRow>();
        // Stations with no boundary markers produce no rows, and boundary markers whose station is
        // missing are never visited.
        foreach (var marked in markedPoints)
        {
            if (!boundaryPoints.TryGetValue(marked.Key, out var actualPoints))
            {
                continue;
            }
            foreach (var point in actualPoints)
            {
                // A boundary point further than TOLERANCE from every lot vertex still gets a row,
                // labelled with NearestLot's fallback lot and vertex 1.
                var vertex = NearestLot(point, resultantPoints);
                var azimuth = Azimuth(marked.Value, point);
                var distance = ScPoint.PreciseDistance(marked.Value, point);
                rows.Add(new TraverseRow(
                    vertex.LotNumber,
                    vertex.VertexIndex.ToString(CultureInfo.InvariantCulture),
                    azimuth.ToString(CultureInfo.InvariantCulture),
                    distance.ToString(CultureInfo.InvariantCulture),
                    point.PreciseY.ToString(CultureInfo.InvariantCulture),
                    point.PreciseX.ToString(CultureInfo.InvariantCulture),
                    pointDescription,
                    marked.Key,
                    marked.Value.PreciseY.ToString(CultureInfo.InvariantCulture),
                    marked.Value.PreciseX.ToString(CultureInfo.InvariantCulture),
                    targetDescription));
            }
        }
        string? jsonPath;
        // Only file-system failures are swallowed; the rows are still saved to the sidecar with an
        // empty JSON path and the result reports a null path.
        try
        {
            jsonPath = WriteJson(activeDocumentPath, rows);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            jsonPath = null;
        }
        SaveSidecar(doc, rows, jsonPath);
        var exported = rows.Count > 0;
        var message = rows.Count > 0
            ? $"{StringTable.CachedText12413()}{rows.Count}{StringTable.CachedText12414()}"
            : StringTable.CachedText12412();
        return new SettingAlongBoundaryExportResult(exported, message, rows, jsonPath);
    }

    /// <summary>
    /// Returns null unless the XData belongs to the expected application, then the first non-blank
    /// string item (group code 1000), trimmed.
    /// </summary>
    public static string? GetAppXDataText(ScEntity entity)
    {
        if (!entity.XData.ApplicationName.Equals(StringTable.CachedText9261(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return entity.XData.Items.FirstOrDefault(static item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))?.StringValue?.Trim();
    }

    /// <summary>
    /// Splits setout markers into stations keyed by their full reference and boundary points
    /// grouped under the matching station key. A repeated station reference keeps the last marker's
    /// centre; repeated boundary references all accumulate.
    /// </summary>
    private static void Collect(
        CadDrawing pCAD,
        out Dictionary<string, ScPoint> exposedLots,
        out Dictionary<string, List<ScPoint>> boundaryPoints)
    {
        exposedLots = new Dictionary<string, ScPoint>(StringComparer.OrdinalIgnoreCase);
        boundaryPoints = new Dictionary<string, List<ScPoint>>(StringComparer.OrdinalIgnoreCase);
        foreach (var marker in pCAD.Entities.OfType<ScCircle>()
                     .Where(static marker => marker.LayerName.Equals(StringTable.CachedText12409(), StringComparison.OrdinalIgnoreCase)))
        {
            var vertexRef = GetAppXDataText(marker);
            if (string.IsNullOrWhiteSpace(vertexRef))
            {
                continue;
            }
            if (vertexRef.StartsWith(StringTable.CachedText12410(), StringComparison.OrdinalIgnoreCase))
            {
                exposedLots[vertexRef] = marker.Center;
            }
            else if (vertexRef.StartsWith(StringTable.CachedText12415(), StringComparison.OrdinalIgnoreCase))
            {
                // Rebuilds the station key by swapping the boundary prefix for the station prefix
                // on the same suffix, so the lookup in Export lines up; the dictionary ignores
                // case on both sides.
                var lotNumber = StringTable.CachedText12410() + vertexRef[2..];
                boundaryPoints.TryAdd(lotNumber, []);
                boundaryPoints[lotNumber].Add(marker.Center);
            }
        }
    }

    /// <summary>
    /// Flattens lot polylines into a list of unique vertex locations, each tagged with its lot
    /// label and 1-based index. Sorting by priority first means a vertex shared by two lots goes to
    /// the priority-0 lot, and with equal priority to the lot earliest in ordinal order.
    /// </summary>
    private static IReadOnlyList<LotVertex> CollectLotVertices(CadDrawing pCAD)
    {
        var polylines = pCAD.Entities
            .OfType<ScPolyline>()
            .Where(static pline => pline.LayerName.Equals(StringTable.CachedText998(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(static pline => Priority(ReadLotNumber(pline)))
            .ThenBy(ReadLotNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var result = new List<LotVertex>();
        foreach (var pline in polylines)
        {
            var lotNumber = ReadLotNumber(pline);
            var priority = Priority(lotNumber);
            for (var i = 0; i < pline.Vertices.Count; i++)
            {
                var candidate = new LotVertex(pline.Vertices[i], string.IsNullOrWhiteSpace(lotNumber) ? StringTable.CachedText9680() : lotNumber, i + 1, priority);
                // Linear search over all kept vertices, so cost grows with the square of the total
                // vertex count.
                var index = result.FindIndex(item => SameLocation(item.Point, pline.Vertices[i]));
                if (index >= 0)
                {
                    // A strictly lower priority replaces the stored owner; an equal one keeps the
                    // earlier owner.
                    if (priority < result[index].Priority)
                    {
                        result[index] = candidate;
                    }
                    continue;
                }
                result.Add(candidate);
            }
        }
        return result;
    }

    /// <summary>
    /// Picks the closest vertex within TOLERANCE; if none qualifies the placeholder with priority
    /// int.MaxValue is returned.
    /// </summary>
    private static LotVertex NearestLot(
        ScPoint point,
        IReadOnlyList<LotVertex> lots)
    {
        var closest = double.MaxValue;
        var owner = new LotVertex(new ScPoint(0d, 0d, 0d), StringTable.CachedText9680(), 1, int.MaxValue);
        foreach (var lot in lots)
        {
            var distance = ScPoint.PreciseDistance(point, lot.Point);
            if (distance < closest && distance <= TOLERANCE)
            {
                closest = distance;
                owner = lot;
            }
        }
        return owner;
    }

    /// <summary>
    /// Unlike GetAppXDataText this does not check the XData application name; a missing or blank
    /// first string item yields the fallback label.
    /// </summary>
    private static string ReadLotNumber(ScEntity entity)
    {
        var lotNumber = entity.XData.Items.FirstOrDefault(static item => item.Code == 1000)?.StringValue;
        return string.IsNullOrWhiteSpace(lotNumber) ? StringTable.CachedText9680() : lotNumber.Trim();
    }

    /// <summary>
    /// Lot labels ending in '1' or 'A' rank 0, all others 1; lower ranks win shared vertices in
    /// CollectLotVertices.
    /// </summary>
    private static int Priority(string lotNumber)
    {
        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            return int.MaxValue;
        }
        return lotNumber[^1] is '1' or 'A' ? 0 : 1;
    }

    /// <summary>
    /// Bearing clockwise from north in degrees, with X as easting and Y as northing. Example: a
    /// step of +1 east gives Atan2(1, 0) = 90; a step of -1 east gives -90, shifted to 270.
    /// </summary>
    private static double Azimuth(ScPoint from, ScPoint to)
    {
        var deltaE = to.PreciseX - from.PreciseX;
        var deltaN = to.PreciseY - from.PreciseY;
        var angle = Math.Atan2(deltaE, deltaN) * 180.0 / Math.PI;
        return angle < 0 ? angle + 360.0 : angle;
    }

    /// <summary>
    /// Marker radius is half the diameter scaled by scale/1000. Defaults: 2.0 * 1000 / 1000 / 2 =
    /// 1.0; with scale 500 it is 0.5. The result never falls below TOLERANCE.
    /// </summary>
    private static float SIZE(CadNodSidecarData doc)
    {
        var values = SidecarStore.CollectStringValues(doc, StringTable.CachedText1635());
        var scale = ReadDouble(values, StringTable.CachedText291(), 1000.0);
        var diameter = ReadDouble(values, StringTable.CachedText10107(), 2.0);
        return (float)Math.Max(diameter * scale / 1000.0 / 2.0, TOLERANCE);
    }

    /// <summary>
    /// Parsing uses the invariant culture, so a value like "1,5" is rejected and the fallback is
    /// used.
    /// </summary>
    private static double ReadDouble(
        IReadOnlyDictionary<string, string> values,
        string key,
        double fallback)
    {
        return values.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }

    private static string ReadString(
        IReadOnlyDictionary<string, string> values,
        string key,
        string fallback)
    {
        return values.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw) ? raw.Trim() : fallback;
    }

    /// <summary>
    /// Returns null without touching the disk when there are no rows or no usable directory and
    /// file stem; otherwise writes next to the active document, overwriting any earlier export with
    /// the same name.
    /// </summary>
    private static string? WriteJson(
        string? activeDocumentPath,
        IReadOnlyList<TraverseRow> rows)
    {
        if (rows.Count == 0 || string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            return null;
        }
        var directory = Path.GetDirectoryName(activeDocumentPath);
        var stem = Path.GetFileNameWithoutExtension(activeDocumentPath);
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(stem))
        {
            return null;
        }
        // CreateDirectory is a no-op when the folder already exists.
        Directory.CreateDirectory(directory);
        var filePath = Path.Combine(directory, stem + StringTable.CachedText12416());
        var rowDictionaries = rows
            .Select(static row => new Dictionary<string, string>
            {
                [StringTable.CachedText10320()] = row.LotNo,
                [StringTable.CachedText10597()] = row.Vertex,
                [StringTable.CachedText10604()] = row.AzimuthAngle,
                [StringTable.CachedText36()] = row.Distance,
                [StringTable.CachedText10598()] = row.PtNorthing,
                [StringTable.CachedText10599()] = row.PtEasting,
                [StringTable.CachedText10605()] = row.PtDesc,
                [StringTable.CachedText11016()] = row.StationNo,
                [StringTable.CachedText10607()] = row.TNorthing,
                [StringTable.CachedText10608()] = row.TEasting,
                [StringTable.CachedText10609()] = row.Tdesc
            })
            .ToList();
        File.WriteAllText(filePath, JsonSerializer.Serialize(rowDictionaries, JSONOPT));
        return filePath;
    }

    /// <summary>
    /// Replaces any earlier rows stored under the same key, so the sidecar always reflects the
    /// latest export; the summary records row count, JSON path (empty when none) and a status
    /// chosen by whether rows exist.
    /// </summary>
    private static void SaveSidecar(
        CadNodSidecarData doc,
        IReadOnlyList<TraverseRow> rows,
        string? jsonPath)
    {
        doc.ApplicationName = StringTable.CachedText2640();
        doc.KeyValueData[StringTable.CachedText10602()] = new[] { StringTable.CachedText9261() };
        doc.SeltaNoData[StringTable.CachedText11014()] = rows
            .Select(static row => new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.CachedText10320()] = row.LotNo,
                [StringTable.CachedText10597()] = row.Vertex,
                [StringTable.CachedText10604()] = row.AzimuthAngle,
                [StringTable.CachedText36()] = row.Distance,
                [StringTable.CachedText10598()] = row.PtNorthing,
                [StringTable.CachedText10599()] = row.PtEasting,
                [StringTable.CachedText10605()] = row.PtDesc,
                [StringTable.CachedText11016()] = row.StationNo,
                [StringTable.CachedText10607()] = row.TNorthing,
                [StringTable.CachedText10608()] = row.TEasting,
                [StringTable.CachedText10609()] = row.Tdesc
            })
            .ToList();
        SidecarStore.StoreValueSet(
            doc,
            StringTable.CachedText12417(),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.CachedText1204()] = StringTable.CachedText12417(),
                [StringTable.CachedText12418()] = StringTable.CachedText12419(),
                [StringTable.CachedText12045()] = StringTable.CachedText12420(),
                [StringTable.CachedText6328()] = StringTable.CachedText12409(),
                [StringTable.CachedText10610()] = StringTable.CachedText9261(),
                [StringTable.CachedText12421()] = rows.Count.ToString(CultureInfo.InvariantCulture),
                [StringTable.CachedText12422()] = jsonPath ?? string.Empty,
                [StringTable.CachedText9654()] = StringTable.CachedText5147(),
                [StringTable.CachedText9998()] = rows.Count > 0 ? StringTable.CachedText10613() : StringTable.CachedText12423(),
                [StringTable.CachedText9655()] = DateTimeOffset.UtcNow.ToString()
            },
            true);
    }

    /// <summary>
    /// GetOrAdd may return an existing layer with other settings, so colour and line type are
    /// forced back while its line weight is kept.
    /// </summary>
    private static void EnsureSetoutLayer(CadDrawing pCAD)
    {
        var layer = pCAD.Layers.GetOrAdd(new CadLayer(
            StringTable.CachedText12409(),
            StringTable.CachedText8882(),
            StringTable.CachedText8883(),
            0f));
        if (!layer.ColorName.Equals(StringTable.CachedText8882(), StringComparison.OrdinalIgnoreCase) ||
            !layer.LineTypeName.Equals(StringTable.CachedText8883(), StringComparison.OrdinalIgnoreCase))
        {
            pCAD.UpdateLayerProperties(layer, StringTable.CachedText8882(), StringTable.CachedText8883(), layer.LineWeight);
        }
    }

    private static void EnsureFlag(CadNodSidecarData doc)
    {
        doc.ApplicationName = StringTable.CachedText2640();
        doc.KeyValueData[StringTable.CachedText10602()] = new[] { StringTable.CachedText9261() };
    }

    /// <summary>
    /// Compares each axis separately, so points up to TOLERANCE apart on both axes (a diagonal of
    /// about 0.0014) still count as one location.
    /// </summary>
    private static bool SameLocation(ScPoint left, ScPoint right) =>
        Math.Abs(left.PreciseX - right.PreciseX) <= TOLERANCE &&
        Math.Abs(left.PreciseY - right.PreciseY) <= TOLERANCE;

    /// <summary>
    /// Priority carries the rank of the owning lot so later duplicates can be compared without
    /// recomputing it.
    /// </summary>
    private readonly record struct LotVertex(ScPoint Point, string LotNumber, int VertexIndex, int Priority);
}
