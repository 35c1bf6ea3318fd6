/*
 * Converts between CAD polylines and ParcelRecord objects. CreateRecord builds a record from a
 * polyline through the shared BearingMath instance, merges metadata into it and stores it as
 * compact JSON in the polyline's XData. TryGetRecord reads it back from that XData. When the
 * StringTable.bSu() marker is absent, it instead rebuilds a record from legacy lot info found by
 * LotInfoBuilder. GetRecords and ToJsonArray apply TryGetRecord over many entities. DrawParcel
 * adds text labels for a record to a drawing, first making sure its layers exist through
 * CreateLayers.
 */
using System.Globalization;
using CadImport;
using Localization;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Parcel;

namespace ParcelImport;

public class ParcelEntityConverter
{
    public const string ParcelLayerName = "SeltaNo.Parcel";
    public const string AdjoiningLayerName = "SeltaNo.AdjoiningParcel";
    // Key of the 1-based part number in a partitioned lot's XData record.
    public const string PartNumberKey = "SeltaNo.PartNumber";

    /// <summary>
    /// Shared by CreateRecord and the legacy branch of TryGetRecord, so both paths build records
    /// with the same geometry logic.
    /// </summary>
    private readonly BearingMath _bearingMath = new BearingMath();

    /// <summary>
    /// Some layers are imported with an explicit colour and line type through EnsureLayer, and the
    /// rest are only passed by name to LayerStandards.ResolveLayer. DrawParcel calls this before
    /// adding labels on the Wz(), jC(), hT() and aIR() layers.
    /// </summary>
    public void CreateLayers(CadDrawing document)
    {
        EnsureLayer(document, StringTable.HH(), StringTable.bHV(), StringTable.bHv());
        LayerStandards.ResolveLayer(document.Layers, StringTable.jG());
        LayerStandards.ResolveLayer(document.Layers, StringTable.jF());
        LayerStandards.ResolveLayer(document.Layers, StringTable.jq());
        EnsureLayer(document, StringTable.bnZ(), StringTable.bHV(), StringTable.bhJ());
        EnsureLayer(document, StringTable.bbI(), StringTable.bhF(), StringTable.bHv());
        EnsureLayer(document, StringTable.jC(), StringTable.bhf(), StringTable.bHv());
        EnsureLayer(document, StringTable.hT(), StringTable.bhF(), StringTable.bHv());
        LayerStandards.ResolveLayer(document.Layers, StringTable.bhL());
        LayerStandards.ResolveLayer(document.Layers, StringTable.bhl());
        LayerStandards.ResolveLayer(document.Layers, StringTable.aIR());
        EnsureLayer(document, StringTable.CgJ(), StringTable.bhf(), StringTable.bHv());
        EnsureLayer(document, StringTable.Cgj(), StringTable.bhF(), StringTable.bHv());
        EnsureLayer(document, StringTable.Wz(), StringTable.bhF(), StringTable.bHv());
        EnsureLayer(document, StringTable.cNN(), StringTable.bhF(), StringTable.bHv());
        EnsureLayer(document, StringTable.cNM(), StringTable.bhf(), StringTable.bHv());
        EnsureLayer(document, StringTable.cNn(), StringTable.bhF(), StringTable.bHv());
    }

    /// <summary>
    /// Fixed metadata keys are written before the caller's metadata, so a caller key of the same
    /// name wins. For example, passing importedFrom = "X" replaces "ParcelPartitionService". XData
    /// is written last, so the stored JSON includes the merged metadata.
    /// </summary>
    public ParcelRecord CreateRecord(
        ScPolyline polyline,
        string lotNumber,
        string surveyNumber,
        string claimant,
        string owner,
        System.Text.Json.Nodes.JsonObject? metadata = null)
    {
        var record = _bearingMath.BuildParcelRecord(polyline, lotNumber, surveyNumber, claimant, owner);
        record.Metadata["legacyMetadataContract"] = "SCParcel";
        record.Metadata["importedFrom"] = "ParcelPartitionService";
        if (metadata is not null)
        {
            foreach (var item in metadata)
            {
                // A JsonNode can belong to only one parent, so the caller's node is cloned rather
                // than attached; null values are kept as null.
                record.Metadata[item.Key] = item.Value?.DeepClone();
            }
        }

        WriteRecordXData(polyline, record);
        return record;
    }

    public bool TryGetRecord(ScEntity entity, out ParcelRecord record)
    {
        // Assigned up front so every false return hands back an empty record, never a partial one.
        record = new ParcelRecord();
        var xData = entity.XData;
        // The marker is a code-1000 string item equal to bSu(), the same item WriteRecordXData
        // appends.
        var hasParcelXData = xData.Items.Any(item => item.Code == 1000 && item.StringValue == StringTable.bSu());
        if (!hasParcelXData)
        {
            // Legacy path, used only for polylines with readable lot info. The claimant fills both
            // claimant and owner, the survey number is empty, and EntityId is not set here.
            if (entity is ScPolyline polyline && LotInfoBuilder.TryReadLotInfo(entity, out var lotInfo))
            {
                record = _bearingMath.BuildParcelRecord(polyline, lotInfo.LotNumber, string.Empty, lotInfo.Claimant, lotInfo.Claimant);
                record.Metadata["legacyMetadataContract"] = "SCDLDA";
                record.Metadata["importedFrom"] = StringTable.bLc();
                record.Metadata["legacyLayer"] = lotInfo.LayerName;
                record.Metadata["legacyAdjoiningLayer"] = lotInfo.LayerName;
                record.Metadata["priorityNumber"] = lotInfo.PriorityNumber;
                record.Metadata["objectCount"] = lotInfo.ObjectCount;
                record.Metadata["blockNo"] = lotInfo.BlockNumber;
                record.Metadata["handle"] = lotInfo.Handle;
                return true;
            }

            return false;
        }

        // If several items carry the Bbh() prefix, the last one is used. A marker without such a
        // payload returns false without trying the legacy path.
        var payload = xData.Items.LastOrDefault(item =>
            item.Code == 1000
            && item.StringValue?.StartsWith(StringTable.Bbh(), StringComparison.Ordinal) == true)?.StringValue;

        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        // Any exception, including a GetValue type mismatch inside ParseRecord, yields false with
        // record still the empty instance.
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(payload)?.AsObject();
            if (node is null)
            {
                return false;
            }

            record = ParseRecord(node);
            // Replaces any entity id stored in the JSON with the id of the entity actually read.
            record.EntityId = entity.Id.ToString("D");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Entities that yield no record are skipped; input order is kept.
    /// </summary>
    public IReadOnlyList<ParcelRecord> GetRecords(IEnumerable<ScEntity> entities)
    {
        var records = new List<ParcelRecord>();
        foreach (var entity in entities)
        {
            if (TryGetRecord(entity, out var record))
            {
                records.Add(record);
            }
        }

        return records;
    }

    public System.Text.Json.Nodes.JsonArray ToJsonArray(IEnumerable<ScEntity> entities)
    {
        var array = new System.Text.Json.Nodes.JsonArray();
        foreach (var parcel in GetRecords(entities))
        {
            array.Add(parcel.ToJson());
        }

        return array;
    }

    /// <summary>
    /// Only the corner list, layer and closed flag vary; line type and the other style arguments
    /// are fixed.
    /// </summary>
    public ScPolyline CreatePolyline(IReadOnlyList<ScPoint> corners, string layerName = "Parcel", bool closed = true)
    {
        return new ScPolyline(
            corners,
            layerName,
            "CONTINUOUS",
            StringTable.bHv(),
            -1f,
            closed);
    }

    public void CreateBaseLayer(CadDrawing document)
    {
        // Same call as the first line of CreateLayers, for callers that need only that layer.
        EnsureLayer(document, StringTable.HH(), StringTable.bHV(), StringTable.bHv());
    }

    public void DrawParcel(CadDrawing document, ParcelRecord record)
    {
        // With no corners nothing is drawn and no layers are created.
        if (record.Corners.Count == 0)
        {
            return;
        }

        CreateLayers(document);
        var center = GetCentroid(record.Corners.Select(corner => corner.Point).ToList());
        var textHeight = GetTextHeight(document);
        var entities = new List<ScEntity>();
        // Labels stack below the centroid: lot number at 0, claimant at -1.5h and area at -3h. For
        // example, with h = 2.5 they sit at offsets 0, -3.75 and -7.5.
        if (!string.IsNullOrWhiteSpace(record.LotNumber))
        {
            entities.Add(new ScMText(center, record.LotNumber, textHeight, textHeight * 20f, StringTable.Wz(), "CONTINUOUS", StringTable.bHv(), -1f, null));
        }

        if (!string.IsNullOrWhiteSpace(record.Claimant))
        {
            entities.Add(new ScMText(center.Translate(0f, -textHeight * 1.5f), record.Claimant, textHeight, textHeight * 24f, StringTable.jC(), "CONTINUOUS", StringTable.bHv(), -1f, null));
        }

        // The area label is always drawn, even for an area of 0. It uses the current culture,
        // unlike the corner numbers below, which use the invariant culture.
        var areaText = record.Area.ToString() + StringTable.bQk();
        entities.Add(new ScMText(center.Translate(0f, -textHeight * 3f), areaText, textHeight, textHeight * 20f, StringTable.hT(), "CONTINUOUS", StringTable.bHv(), -1f, null));

        // Corner numbers are offset 0.35h right and up from each vertex, at 0.8 times the main
        // text height.
        foreach (var corner in record.Corners)
        {
            entities.Add(new ScMText(
                corner.Point.Translate(textHeight * 0.35f, textHeight * 0.35f),
                corner.Number.ToString(CultureInfo.InvariantCulture),
                textHeight * 0.8f,
                textHeight * 5f,
                StringTable.aIR(),
                "CONTINUOUS",
                StringTable.bHv(),
                -1f,
                null));
        }

        // All labels go in through one call, passing the cNq() label.
        document.AddEntitiesWithUndo(entities, StringTable.cNq());
    }

    private static void WriteRecordXData(ScEntity entity, ParcelRecord record)
    {
        // The existing XData is cloned and edited, then written back in one SetXData call. Old
        // marker items and items starting with coW() are removed before the new marker and JSON
        // are appended.
        var xData = entity.XData.Clone();
        xData.ApplicationName = StringTable.bLc();
        xData.Items.RemoveAll(item =>
            item.StringValue == StringTable.bSu()
            || item.StringValue?.StartsWith(StringTable.coW(), StringComparison.Ordinal) == true);
        xData.Items.Add(CadXDataItem.FromString(StringTable.bSu()));
        xData.Items.Add(CadXDataItem.FromString(record.ToJson().ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false })));
        entity.SetXData(xData);
    }

    private static void EnsureLayer(CadDrawing document, string name, string color, string lineType)
    {
        document.Layers.ImportLayer(new CadLayer(name, color, lineType, -1f));
    }

    /// <summary>
    /// Text height is the smaller side of the selection bounds divided by 80, floored at 1. For
    /// example, 400 x 200 gives 200/80 = 2.5, and 50 x 60 gives 0.625, raised to 1. With no
    /// selection it falls back to 2.5.
    /// </summary>
    private static float GetTextHeight(CadDrawing document)
    {
        if (document.GetSelectionBounds() is { } bounds)
        {
            return MathF.Max(MathF.Min(bounds.Width, bounds.Height) / 80f, 1f);
        }

        return 2.5f;
    }

    /// <summary>
    /// Plain average of the vertices, not the area centroid, so a vertex repeated to close the ring
    /// counts twice. For example, a square (0,0), (10,0), (10,10), (0,10) gives (5,5). Sums are
    /// kept in double and Z is always 0.
    /// </summary>
    private static ScPoint GetCentroid(IReadOnlyList<ScPoint> points)
    {
        if (points.Count == 0)
        {
            return new ScPoint(0f, 0f, 0f);
        }

        double sumX = 0d;
        double sumY = 0d;
        foreach (var point in points)
        {
            sumX += point.X;
            sumY += point.Y;
        }

        return new ScPoint((float)(sumX / points.Count), (float)(sumY / points.Count), 0f);
    }

    /// <summary>
    /// Missing string fields become empty and missing numbers become 0. A missing id gets a new
    /// GUID, so the same id-less payload parses to a different Id each time. Metadata is cloned so
    /// the record shares no nodes with the parsed document.
    /// </summary>
    private static ParcelRecord ParseRecord(System.Text.Json.Nodes.JsonObject json)
    {
        var record = new ParcelRecord();
        var id = json[StringTable.CFV()]?.GetValue<string>();
        if (id is null)
        {
            id = Guid.NewGuid().ToString("D");
        }

        record.Id = id;
        record.EntityId = json[StringTable.cix()]?.GetValue<string>();
        record.LotNumber = json[StringTable.bVL()]?.GetValue<string>() ?? string.Empty;
        record.SurveyNumber = json[StringTable.cNR()]?.GetValue<string>() ?? string.Empty;
        record.Claimant = json[StringTable.bVm()]?.GetValue<string>() ?? string.Empty;
        record.Owner = json[StringTable.bVN()]?.GetValue<string>() ?? string.Empty;
        record.TiePoint = json[StringTable.cNr()]?.GetValue<string>() ?? string.Empty;
        record.Area = json[StringTable.bVx()]?.GetValue<double>() ?? 0d;
        record.ClosureError = json[StringTable.cNS()]?.GetValue<double>() ?? 0d;
        record.Metadata = json[StringTable.cNs()]?.DeepClone() as System.Text.Json.Nodes.JsonObject
                          ?? new System.Text.Json.Nodes.JsonObject();

        if (json[StringTable.bVy()] is System.Text.Json.Nodes.JsonArray corners)
        {
            foreach (var node in corners)
            {
                // Array items that are not objects are skipped. A corner without a number takes
                // its position, so the third corner becomes 3.
                if (node is System.Text.Json.Nodes.JsonObject corner)
                {
                    record.Corners.Add(new ParcelCorner(
                        corner[StringTable.cNT()]?.GetValue<int>() ?? record.Corners.Count + 1,
                        new ScPoint(
                            (float)(corner[StringTable.brr()]?.GetValue<double>() ?? 0d),
                            (float)(corner[StringTable.bhY()]?.GetValue<double>() ?? 0d),
                            0f),
                        corner[StringTable.cNt()]?.GetValue<string>() ?? string.Empty));
                }
            }
        }

        if (json[StringTable.bVZ()] is System.Text.Json.Nodes.JsonArray courses)
        {
            foreach (var node in courses)
            {
                if (node is System.Text.Json.Nodes.JsonObject course)
                {
                    // Course fields absent from the JSON default to 0 or an empty string.
                    record.Courses.Add(new ParcelCourse(
                        course[StringTable.bVv()]?.GetValue<int>() ?? 0,
                        course[StringTable.bVW()]?.GetValue<int>() ?? 0,
                        course[StringTable.r()]?.GetValue<string>() ?? string.Empty,
                        course[StringTable.cNU()]?.GetValue<double>() ?? 0d,
                        course[StringTable.S()]?.GetValue<double>() ?? 0d));
                }
            }
        }

        return record;
    }
}
