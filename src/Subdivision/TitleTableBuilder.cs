/*
 * Draws a four-column title table (lot number, owner, OCT number, OCT date) into a CAD drawing and
 * records its layout in the sidecar. BuildTitleTable first loads records from titletechdesc.json
 * beside the active document or, failing that, from the sidecar's stored table data. It then
 * merges sidecar value sets and the survey profile into one case-insensitive dictionary that
 * supplies the fallback owner, text height and scale. It sorts the records, sizes columns from the
 * longest text, and emits grid lines and centered text on a dedicated layer. The entities go into
 * the drawing as one undoable batch, and a sidecar value set describing the table is written last.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Enums;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Subdivision;

/// <summary>
/// Holds no instance state and every helper is static, so one builder can be reused across calls.
/// </summary>
public sealed class TitleTableBuilder
{
    /// <summary>
    /// Key under which stored title records are looked up in the sidecar's SeltaNoData map when no
    /// JSON file is found.
    /// </summary>
    public const string TitleTechDescTableKey = "TitleTechDescTable";
    private const string SidecarDictionaryName = "TitleTechDescriptions";
    /// <summary>
    /// Serves as the layer name, the batch name passed to AddEntitiesWithUndo, the value-set key
    /// and the created-by marker, so changing it moves the table to a new layer and sidecar entry.
    /// </summary>
    private const string TableTitleTechDescKey = "TableTitleTechDesc";
    private const string TitleTechDescFileName = "titletechdesc.json";

    /// <summary>
    /// Shared by file and sidecar parsing: property names match case-insensitively, so lotNumber
    /// and LOTNUMBER both bind, and null members are dropped when the stored sidecar object is
    /// serialized.
    /// </summary>
    private static readonly JsonSerializerOptions TitleTechDescJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Returns a failure with zero counts when no source loads or no record has a lot number;
    /// otherwise draws the table with its top-left corner at insertionPoint, growing right and
    /// downward.
    /// </summary>
    public TableTitleTechDescResult BuildTitleTable(CadDrawing document, CadNodSidecarData sidecar, ScPoint insertionPoint, string? activeDocumentPath = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(sidecar);

        // Loading comes first so nothing is drawn or stored when the source is missing or
        // unreadable.
        var loadResult = LoadRecords(sidecar, activeDocumentPath);
        if (!loadResult.Success)
        {
            return TableTitleTechDescResult.Failure(loadResult.Message, 0, 0);
        }

        var dictionary = BuildDictionary(sidecar);
        // Resolved once and shared by every record whose Owner is blank.
        var nextOwner = ResolveNextOwner(dictionary);
        // Records without a lot number are dropped and the rest sort as text ignoring case, so
        // lots 2, 10 and 1A come out as 10, 1A, 2; every field passes through SafeText, so blanks
        // print as a dash.
        var tableRecords = loadResult.Records
            .Where(record => !string.IsNullOrWhiteSpace(record.LotNumber))
            .OrderBy(record => record.LotNumber, StringComparer.OrdinalIgnoreCase)
            .Select(record =>
            {
                return new TitleTableRecord(
                    SafeText(record.LotNumber),
                    SafeText(string.IsNullOrWhiteSpace(record.Owner) ? nextOwner : record.Owner),
                    SafeText(record.OctNo),
                    SafeText(record.DateOct));
            })
            .ToList();

        // Also reached when the JSON file parses to an empty list, since that still counts as a
        // successful load.
        if (tableRecords.Count == 0)
        {
            return TableTitleTechDescResult.Failure("TitleTechDesc.json không có bản ghi hợp lệ để tạo đoạn thuyết minh đồ thứ tự tắc trách nhiệm. Vui lòng tạo file CSV trong thư mục DATA_GPS rồi thử lại.", 0, 0);
        }

        // Text height is the height setting times the view scale divided by 1000, floored at 1.5:
        // height 1000 and scale 2 give 2.0, while 250 and 1 give 0.25, which is raised to 1.5.
        // Rows are twice the text height.
        var textHeight = Math.Max(1.5, DictValue(dictionary, CoordinateTableService.HeightTextKey, 1000) * DictValue(dictionary, CoordinateTableService.ScaleViewKey, 2) / 1000.0);
        var rowHeight = textHeight * 2.0;
        // Each width is the estimated character count times text height, with a per-column
        // minimum; at text height 2 and two-character lot numbers, the lot column gets max(24, 9 ×
        // 2) = 24, since the 7-character header plus 2 gives 9.
        var columnWidths = new[]
        {
            Math.Max(12 * textHeight, EstimateColumnWidth(tableRecords.Select(row => row.LotNumber), "Số thửa") * textHeight),
            Math.Max(20 * textHeight, EstimateColumnWidth(tableRecords.Select(row => row.Owner), "Chủ sử dụng") * textHeight),
            Math.Max(16 * textHeight, EstimateColumnWidth(tableRecords.Select(row => row.OctNo), "Số OCT") * textHeight),
            Math.Max(14 * textHeight, EstimateColumnWidth(tableRecords.Select(row => row.DateOct), "Ngày cấp OCT") * textHeight)
        };

        var tableWidth = columnWidths.Sum();
        // One extra row for the header.
        var rowCount = tableRecords.Count + 1;
        // The layer is imported and made current before any entity is built, and every line and
        // text entity names the same layer.
        document.Layers.ImportLayer(new CadLayer(TableTitleTechDescKey, "250", "Continuous", -1));
        document.SetCurrentLayer(TableTitleTechDescKey);

        var entities = new List<ScEntity>();
        // The inclusive bound draws rowCount + 1 horizontal lines, top and bottom included; three
        // records give rowCount 4 and five lines spaced rowHeight apart.
        for (var row = 0; row <= rowCount; row++)
        {
            var y = insertionPoint.PreciseY - (row * rowHeight);
            entities.Add(CreateLine(insertionPoint.PreciseX, y, insertionPoint.PreciseX + tableWidth, y));
        }

        var currentX = insertionPoint.PreciseX;
        // The same inclusive pattern gives five verticals for four columns, with currentX advanced
        // only between them so the last line sits at the left edge plus tableWidth.
        for (var column = 0; column <= columnWidths.Length; column++)
        {
            entities.Add(CreateLine(currentX, insertionPoint.PreciseY, currentX, insertionPoint.PreciseY - ((rowCount) * rowHeight)));
            if (column < columnWidths.Length)
            {
                currentX += columnWidths[column];
            }
        }

        // Header labels are centered in the first row; each column's center is the sum of the
        // preceding widths plus half its own.
        AddCenteredText(entities, "Số thửa", insertionPoint.PreciseX + (columnWidths[0] / 2.0), insertionPoint.PreciseY - (rowHeight / 2.0), textHeight);
        AddCenteredText(entities, "Chủ sử dụng", insertionPoint.PreciseX + columnWidths[0] + (columnWidths[1] / 2.0), insertionPoint.PreciseY - (rowHeight / 2.0), textHeight);
        AddCenteredText(entities, "Số OCT", insertionPoint.PreciseX + columnWidths[0] + columnWidths[1] + (columnWidths[2] / 2.0), insertionPoint.PreciseY - (rowHeight / 2.0), textHeight);
        AddCenteredText(entities, "Ngày cấp OCT", insertionPoint.PreciseX + columnWidths[0] + columnWidths[1] + columnWidths[2] + (columnWidths[3] / 2.0), insertionPoint.PreciseY - (rowHeight / 2.0), textHeight);

        for (var index = 0; index < tableRecords.Count; index++)
        {
            // Data row index sits one row below the header, so its center is index + 1 rows down
            // plus half a row; the first record is centered 1.5 row heights below the top.
            var rowY = insertionPoint.PreciseY - ((index + 1) * rowHeight) - (rowHeight / 2.0);
            AddCenteredText(entities, tableRecords[index].LotNumber, insertionPoint.PreciseX + (columnWidths[0] / 2.0), rowY, textHeight);
            AddCenteredText(entities, tableRecords[index].Owner, insertionPoint.PreciseX + columnWidths[0] + (columnWidths[1] / 2.0), rowY, textHeight);
            AddCenteredText(entities, tableRecords[index].OctNo, insertionPoint.PreciseX + columnWidths[0] + columnWidths[1] + (columnWidths[2] / 2.0), rowY, textHeight);
            AddCenteredText(entities, tableRecords[index].DateOct, insertionPoint.PreciseX + columnWidths[0] + columnWidths[1] + columnWidths[2] + (columnWidths[3] / 2.0), rowY, textHeight);
        }

        // Added as one batch so the whole table undoes together; the count it returns goes into
        // both the value set and the result, and for three records the batch holds 5 + 5 lines and
        // 4 + 12 texts.
        var created = document.AddEntitiesWithUndo(entities, TableTitleTechDescKey);
        // Stored after drawing so the recorded text height, row height, semicolon-joined column
        // widths and counts describe what was drawn; numbers use invariant culture so the decimal
        // separator is always a period.
        SidecarStore.StoreValueSet(sidecar, TableTitleTechDescKey, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [CadTableService.SidecarKey] = TableTitleTechDescKey,
                [CadTableService.TableTypeKey] = TableTitleTechDescKey,
                [CadTableService.ParentHandlesKey] = string.Empty,
                [CadTableService.SaveDateKey] = loadResult.Source,
                [CadTableService.SaveHandlesKey] = TitleTechDescFileName,
                [CadTableService.LayerKey] = TableTitleTechDescKey,
                [CadTableService.FontKey] = "EZ3_mVN",
                [CadTableService.ColorKey] = "250",
                [CadTableService.TextHeightKey] = textHeight.ToString(CultureInfo.InvariantCulture),
                [CadTableService.RowHeightKey] = rowHeight.ToString(CultureInfo.InvariantCulture),
                [CadTableService.ColumnWidthsKey] = string.Join(";", columnWidths.Select(width => width.ToString(CultureInfo.InvariantCulture))),
                [CadTableService.RecordCountKey] = tableRecords.Count.ToString(CultureInfo.InvariantCulture),
                [CadTableService.EntityCountKey] = created.Count.ToString(CultureInfo.InvariantCulture),
                [CadTableService.CreatedByKey] = TableTitleTechDescKey,
                [CadTableService.DefaultFontKey] = CadTableService.DefaultFont,
                [CadTableService.CreatedAtKey] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            }, true);

        return new TableTitleTechDescResult(
            true,
            "Đã tạo đoạn thuyết minh đồ thứ tự tắc trách nhiệm với " + tableRecords.Count.ToString(CultureInfo.InvariantCulture) + " bản ghi.",
            tableRecords.Count,
            created.Count);
    }

    /// <summary>
    /// Every grid line is flat at Z 0 on the table layer, with the same colour and linetype as the
    /// layer import.
    /// </summary>
    private static ScLine CreateLine(double startX, double startY, double endX, double endY)
    {
        return new ScLine(
            new ScPoint(startX, startY, 0d),
            new ScPoint(endX, endY, 0d),
            TableTitleTechDescKey,
            "250",
            "Continuous",
            -1);
    }

    /// <summary>
    /// Text anchors at its middle-center, so the point passed is the cell's center; the height goes
    /// through Decimal, which clamps it before the float conversion.
    /// </summary>
    private static void AddCenteredText(List<ScEntity> entities, string text, double centerX, double centerY, double textHeight)
    {
        var textEntity = new ScDText(new ScPoint(centerX, centerY, 0d), SafeText(text), Decimal(textHeight), TableTitleTechDescKey, "EZ3_mVN", "Continuous", -1);
        textEntity.SetAttachmentPoint(TextAttachmentPoint.MiddleCenter);
        entities.Add(textEntity);
    }

    /// <summary>
    /// The JSON file beside the active document wins over sidecar data. A file that exists but
    /// fails to read or parse returns a failure at once without trying the sidecar; the sidecar is
    /// used only when the file is absent and it yields at least one record.
    /// </summary>
    private static TitleRecordLoadResult LoadRecords(CadNodSidecarData sidecar, string? activeDocumentPath)
    {
        var jsonPath = ResolveTitleTechDescPath(activeDocumentPath);
        if (!string.IsNullOrWhiteSpace(jsonPath) && File.Exists(jsonPath))
        {
            try
            {
                var json = File.ReadAllText(jsonPath);
                var records = JsonSerializer.Deserialize<List<TitleTechDescRecord>>(json, TitleTechDescJsonOptions) ?? [];
                return TitleRecordLoadResult.CreateSuccess(records, jsonPath);
            }
            catch (Exception exception)
            {
                return TitleRecordLoadResult.CreateFailure("Không thể đọc titletechdesc.json: " + exception.Message);
            }
        }

        if (sidecar.SeltaNoData.TryGetValue(TitleTechDescTableKey, out var storedRecords))
        {
            var records = ConvertStoredRecords(storedRecords);
            if (records.Count > 0)
            {
                return TitleRecordLoadResult.CreateSuccess(records, "Sidecar .scnod");
            }
        }

        return TitleRecordLoadResult.CreateFailure("Không tìm thấy titletechdesc.json trong thư mục dữ liệu và sidecar hiện tại.");
    }

    /// <summary>
    /// Stored sidecar values have no fixed type here, so they are serialized to a JSON node and
    /// deserialized as title records; any exception or null node yields an empty list, which
    /// LoadRecords treats as no data.
    /// </summary>
    private static List<TitleTechDescRecord> ConvertStoredRecords(object? value)
    {
        try
        {
            var node = JsonSerializer.SerializeToNode(value, TitleTechDescJsonOptions);
            return node is null
                ? []
                : JsonSerializer.Deserialize<List<TitleTechDescRecord>>(node.ToJsonString(), TitleTechDescJsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static Dictionary<string, string> BuildDictionary(CadNodSidecarData sidecar)
    {
        // The height and scale defaults are seeded last so DictValue normally finds a value.
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Value sets are copied in this key order with indexer assignment, so a key in a later
        // set, including this table's own previously saved set, overwrites the same key from an
        // earlier one.
        foreach (var key in new[] { SupportTablePersistenceService.LanduseDataKey, SupportTablePersistenceService.LanduseRawKey, SupportTablePersistenceService.LanduseSummaryRawKey, SupportTablePersistenceService.OwnerDataKey, TableTitleTechDescKey })
        {
            foreach (var item in SidecarStore.CollectStringValues(sidecar, key))
            {
                dictionary[item.Key] = item.Value;
            }
        }

        // Survey profile values use TryAdd, so they fill only keys the value sets did not supply.
        if (sidecar.Dictionaries.TryGetValue(CoordinateTableService.SurveyProfileName, out var surveyProfile))
        {
            foreach (var item in surveyProfile)
            {
                dictionary.TryAdd(item.Key, Convert.ToString(item.Value, CultureInfo.InvariantCulture) ?? string.Empty);
            }
        }

        dictionary.TryAdd(CoordinateTableService.HeightTextKey, CoordinateTableService.HeightTextDefault);
        dictionary.TryAdd(CoordinateTableService.ScaleViewKey, CoordinateTableService.ScaleViewDefault);

        return dictionary;
    }

    /// <summary>
    /// Returns null when there is no active path or it has no directory, which sends LoadRecords
    /// straight to the sidecar.
    /// </summary>
    private static string? ResolveTitleTechDescPath(string? activeDocumentPath)
    {
        if (string.IsNullOrWhiteSpace(activeDocumentPath))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(activeDocumentPath);
        return string.IsNullOrWhiteSpace(directory) ? null : Path.Combine(directory, TitleTechDescFileName);
    }

    /// <summary>
    /// NEXT_REPORT_OWNER wins when non-blank; otherwise REPORT_OWNER is returned trimmed even if
    /// blank, and an absent key gives an empty string, which SafeText later prints as a dash.
    /// </summary>
    private static string ResolveNextOwner(IReadOnlyDictionary<string, string> dictionary)
    {
        if (dictionary.TryGetValue("NEXT_REPORT_OWNER", out var nextReportOwner) && !string.IsNullOrWhiteSpace(nextReportOwner))
        {
            return nextReportOwner.Trim();
        }

        return dictionary.TryGetValue("REPORT_OWNER", out var reportOwner)
            ? reportOwner.Trim()
            : string.Empty;
    }

    /// <summary>
    /// Null, empty or whitespace become a single dash, so every cell shows something and no column
    /// estimate counts zero characters.
    /// </summary>
    private static string SafeText(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(text) ? "-" : text;
    }

    /// <summary>
    /// Tries invariant culture, then the current culture with thousands separators, then invariant
    /// with separators; "1,000" fails the first try, its result then depends on the current
    /// culture, and the last try would read it as 1000. Absent or unparseable keys return the
    /// fallback.
    /// </summary>
    private static double DictValue(IReadOnlyDictionary<string, string> dictionary, string key, double fallback)
    {
        if (dictionary.TryGetValue(key, out var raw)
            && (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                || double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out parsed)
                || double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsed)))
        {
            return parsed;
        }

        return fallback;
    }

    /// <summary>
    /// Counts characters, not rendered width: the longest of the header and the values, each plus
    /// two for padding; callers multiply by text height.
    /// </summary>
    private static double EstimateColumnWidth(IEnumerable<string> values, string header)
    {
        double maxChars = header.Length + 2;
        foreach (var value in values)
        {
            maxChars = Math.Max(maxChars, SafeText(value).Length + 2);
        }

        return maxChars;
    }

    /// <summary>
    /// Clamps to 0.001 through 1,000,000 before the float cast, so a zero or negative height
    /// becomes 0.001.
    /// </summary>
    private static float Decimal(double value)
    {
        return (float)Math.Clamp(value, 0.001, 1_000_000);
    }

    /// <summary>
    /// Display-ready row; every field has already passed through SafeText.
    /// </summary>
    private sealed record TitleTableRecord(string LotNumber, string Owner, string OctNo, string DateOct);

    /// <summary>
    /// Source names where records came from, either the file path or "Sidecar .scnod", and is
    /// written into the table's value set.
    /// </summary>
    private sealed record TitleRecordLoadResult(bool Success, string Message, List<TitleTechDescRecord> Records, string Source)
    {
        public static TitleRecordLoadResult CreateSuccess(List<TitleTechDescRecord> records, string source)
        {
            return new TitleRecordLoadResult(true, string.Empty, records, source);
        }

        public static TitleRecordLoadResult CreateFailure(string message)
        {
            return new TitleRecordLoadResult(false, message, [], string.Empty);
        }
    }

    /// <summary>
    /// Deserialization target; properties missing from the JSON keep empty strings rather than
    /// null.
    /// </summary>
    private sealed class TitleTechDescRecord
    {
        public string LotNumber { get; set; } = string.Empty;

        public string Owner { get; set; } = string.Empty;

        public string OctNo { get; set; } = string.Empty;

        public string DateOct { get; set; } = string.Empty;
    }
}
