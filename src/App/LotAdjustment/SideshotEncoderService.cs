/*
 * Draws sideshot marks for a survey station and records the run in the sidecar stamp.
 * DrawSideshots parses the station northing and easting, creates the sideshot layer if it is
 * missing, and sizes marks from the text height and drawing scale kept in the sidecar. For every
 * row whose target northing and easting both parse, it builds a line from station to target, a
 * circle at the target and a description text, all tagged with one XData record. These entities
 * are added in one undoable batch. The stamp is then written with each row's raw inputs and the
 * counts, even when nothing was drawn. The public coordinate, degree and angle parsers and
 * OffsetPoint are not called by DrawSideshots itself.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using CadImport;
using ParcelImport;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;

namespace App.LotAdjustment;

/// <summary>
/// SideshotEncoder 命令：以測站點座標為起點，為每一列已填座標的邊行繪製視線、目標圓點與說明文字，
/// 並把本次設定寫入戳記。
/// </summary>
public sealed partial class SideshotEncoder
{
    /// <summary>
    /// Used both as the XData application name on every drawn entity and as the ToolkitKey field of
    /// the stamp.
    /// </summary>
    public const string ToolkitKey = "SideshotEncoder";
    public const string AppName = "Sideshot";

    private const string WinMidSourcePrimary = "SeltaNo.Main.SideShotEncoder -> SideShotEncoder.buttonPick_Click/dataGridView_CellValueChanged/buttonOK_Click/DrawSideShots/DrawSideshot";

    /// <summary>
    /// 把 SideshotEncoder 試算結果繪到 doc（畫在測站點座標起算，**不偏移**）。
    /// </summary>
    public SideshotEncoderDrawResult DrawSideshots(
        CadDrawing doc,
        CadNodSidecarData nodSidecar,
        SideshotEncoderRequest request)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(nodSidecar);
        ArgumentNullException.ThrowIfNull(request);

        // Station X is the easting and Y the northing. If either string fails to parse, nothing is
        // drawn, no layer is created, no stamp is written, and every row is reported as skipped.
        if (!TryParseCoordinate(request.StationNorthing, out var sy) ||
            !TryParseCoordinate(request.StationEasting, out var sx))
        {
            return new SideshotEncoderDrawResult(
                Success: false,
                Message: "測站點座標尚未填寫，無法繪圖。",
                LineCount: 0,
                CircleCount: 0,
                TextCount: 0,
                SkippedRowCount: request.Rows.Count);
        }

        EnsureSideshotLayer(doc);

        // Computed once, so every row in this run gets the same text height, circle radius and
        // text offset.
        var pointSize = ResolveSideshotPointSize(nodSidecar);
        var stationPoint = new ScPoint(sx, sy, 0d);

        var entities = new List<ScEntity>();
        var skipped = 0;
        // The row number counts every row, skipped ones included. It is passed on as the XData row
        // number, so it matches the RowN prefix written by BuildTemplateValues.
        var rowIndex = 0;

        foreach (var row in request.Rows)
        {
            rowIndex++;
            // The target comes only from the row's Northing and Easting strings. Azimuth and
            // Distance are not read here; they are only copied into the stamp.
            if (!TryResolveRow(row, out var ty, out var tx, out var desc))
            {
                skipped++;
                continue;
            }

            var targetPoint = new ScPoint(tx, ty, 0d);
            // DrawSideshotEntities returns exactly three entities per row. The Count / 3 below
            // relies on that to report drawn rows.
            entities.AddRange(DrawSideshotEntities(stationPoint, targetPoint, desc, pointSize, rowIndex));
        }

        if (entities.Count > 0)
        {
            // All entities from the run go in as a single undo step.
            doc.AddEntitiesWithUndo(entities, "Sideshot 編碼繪圖");
        }
        else
        {
            // With no rows drawn, the document is still marked dirty, because the layer may have
            // just been added and the stamp is written below.
            doc.MarkDirty();
        }

        // Runs on the success path even when every row was skipped. The previous stamp is replaced
        // with a record of zero drawn lines.
        WriteToolkitStamp(nodSidecar, request, drawnLineCount: entities.Count / 3, skipped);

        var lineCount = entities.OfType<ScLine>().Count();
        var circleCount = entities.OfType<ScCircle>().Count();
        var textCount = entities.OfType<ScText>().Count();

        return new SideshotEncoderDrawResult(
            Success: true,
            Message: $"已繪製 Sideshot {entities.Count / 3} 條視線（距離文字、視線線與目標圓點），圖層 {SurveyWorkflowDefaults.SideshotLayerName}。隱藏行 / 未填座標已略過。",
            LineCount: lineCount,
            CircleCount: circleCount,
            TextCount: textCount,
            SkippedRowCount: skipped);
    }

    /// <summary>從 stamp 中讀取保存的 PointSize（未保存或無法解析時為 3）。</summary>
    public static int ReadPrecisionSetting(CadNodSidecarData nodSidecar)
    {
        // Values are collected under the ToolkitStampKeysX.PointSize group and then looked up by
        // SideshotStampKeys.PointSize.
        var values = SidecarStore.CollectStringValues(nodSidecar, ToolkitStampKeysX.PointSize);
        if (!values.TryGetValue(SideshotStampKeys.PointSize, out var raw) ||
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return 3;
        }

        // A stored negative value such as "-2" becomes 0; a missing or non-integer value gives 3.
        return Math.Max(0, parsed);
    }

    // -------------------------------------------------------------------
    // 內部座標解析
    // -------------------------------------------------------------------

    /// <summary>寬鬆解析：剔除方向字母、度分秒符號後 InvariantCulture 解析。</summary>
    public static bool TryParseCoordinate(string? raw, out double value)
    {
        // Removes N, S, E and W in either case anywhere in the string, plus the degree sign, then
        // trims. For example "N 2543210.5" becomes "2543210.5". A null input becomes empty and
        // fails to parse.
        var text = (raw ?? string.Empty)
            .Replace("N", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("S", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("E", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("W", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("°", string.Empty, StringComparison.Ordinal)
            .Trim();

        // Tries the invariant culture first, then the current culture with thousands separators
        // allowed. A string valid in both is read the invariant way.
        return double.TryParse(
                text,
                NumberStyles.Float | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out value)
            || double.TryParse(
                text,
                NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.CurrentCulture,
                out value);
    }

    /// <summary>去除度符號後以 InvariantCulture、再以目前文化解析十進位度數。</summary>
    public static bool TryParseDecimalDegrees(string? raw, out double value)
    {
        // For example "23.5°" gives 23.5. No direction letters are stripped here, unlike
        // TryParseCoordinate.
        var text = (raw ?? string.Empty).Trim().Replace("°", string.Empty, StringComparison.Ordinal);
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// 解析角度：帶方向字母的方位角加 180° 後正規化；純數字以 dd.mmss 解讀後正規化到 0–360°。
    /// </summary>
    public static bool TryParseAngle(string? raw, out double angle)
    {
        angle = 0;
        var text = (raw ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return false;
        }

        // Fires if any N, S, E or W letter appears anywhere in the text. If BearingMath cannot
        // parse it, control falls through to the plain numeric parse below.
        if (HasCardinalBearing(text) && new BearingMath().TryParseBearing(text, out var parsedAzimuth, out _))
        {
            // The parsed azimuth is turned around by 180°; for example 30 becomes 210.
            angle = NormalizeAzimuth(parsedAzimuth + 180d);
            return true;
        }

        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var azimuth) &&
            !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out azimuth))
        {
            return false;
        }

        // dd.mmss：整數部分為度，小數前兩位為分，其後為秒。
        var deg = (int)azimuth;
        // Trace for 123.4530: deg = 123, minPart ≈ 45.30, secPart ≈ 30. The result is 123 + 45/60
        // + 30/3600 ≈ 123.7583°.
        var minPart = (azimuth - deg) * 100d;
        var secPart = (minPart - (int)minPart) * 100d;
        // The minutes are truncated to a whole number, but the seconds keep any further decimals.
        // Negative input works too: -10.30 gives -10.5, which normalizes to 349.5.
        var dd = deg + (int)minPart / 60d + secPart / 3600d;
        angle = NormalizeAzimuth(dd);
        return true;
    }

    /// <summary>計算目標座標 (tx, ty)：origin + (-dist*cos(az), -dist*sin(az))。</summary>
    public static (double TargetX, double TargetY) OffsetPoint(
        double originX,
        double originY,
        double azimuthPlus180Dd,
        double distance)
    {
        var radians = azimuthPlus180Dd * Math.PI / 180d;
        var deltaX = -distance * Math.Cos(radians);
        var deltaY = distance * Math.Sin(radians);
        // The result is (originX - distance·cos, originY - distance·sin). Example: angle 90 and
        // distance 10 give (originX, originY - 10). Angle 180 and distance 10 give about (originX
        // + 10, originY).
        return (originX + deltaX, originY - deltaY);
    }

    // -------------------------------------------------------------------
    // Rows
    // -------------------------------------------------------------------

    /// <summary>組出寫入戳記的欄位（含每一列的方位、距離、說明與目標座標）。</summary>
    public IReadOnlyDictionary<string, string> BuildTemplateValues(
        SideshotEncoderRequest request,
        int drawnLineCount,
        int skippedCount)
    {
        // Keys compare case-insensitively, so a per-row key differing only in case from another
        // key would overwrite it.
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SideshotStampKeys.Source] = SideshotQbitFieldKey.RootValue,
            [SideshotStampKeys.ToolkitKey] = ToolkitKey,
            [SideshotStampKeys.RootName] = ToolkitStampSchemaVersion.RootName,
            [SideshotStampKeys.SchemaVersion] = ToolkitStampSchemaVersion.Version,
            [SideshotStampKeys.ProducedBy] = ToolkitStampSchemaVersion.ProducedBy,
            [SideshotStampKeys.StationNorthing] = request.StationNorthing,
            [SideshotStampKeys.StationEasting] = request.StationEasting,
            [SideshotStampKeys.RowCount] = request.Rows.Count.ToString(CultureInfo.InvariantCulture),
            [SideshotStampKeys.DrawnLineCount] = drawnLineCount.ToString(CultureInfo.InvariantCulture),
            [SideshotStampKeys.SkippedRowCount] = skippedCount.ToString(CultureInfo.InvariantCulture),
            [SideshotStampKeys.LayerName] = SurveyWorkflowDefaults.SideshotLayerName,
            [SideshotStampKeys.LuDateFieldKey] = SideshotQbitFieldKey.LuDateFieldKeyValue,
            [SideshotStampKeys.WmDateFieldKey] = SideshotQbitFieldKey.WmDateFieldKeyValue,
            [SideshotStampKeys.CoordinateOrder] = SideshotQbitFieldKey.CoordinateOrderValue,
            [SideshotStampKeys.AngleFormat] = SideshotQbitFieldKey.AngleFormatValue,
            [SideshotStampKeys.DistanceUnit] = SideshotQbitFieldKey.DistanceUnitValue,
            [SideshotStampKeys.SourceCommand] = SideshotQbitFieldKey.SourceCommandValue,
            [SideshotStampKeys.MarkItem] = SideshotQbitFieldKey.RootValue,
            [SideshotStampKeys.StampKind] = SideshotQbitFieldKey.StampKindValue,
            [SideshotStampKeys.LastUpdatedUtc] = DateTimeOffset.UtcNow.ToString(AppToolkitPolicy.TimestampLocalLowerFormat),
        };

        // Every request row is written, including rows DrawSideshots skipped. Values are the raw
        // strings as entered, not the parsed numbers.
        for (var index = 0; index < request.Rows.Count; index++)
        {
            var row = request.Rows[index];
            // One-based, matching the row number DrawSideshots puts into XData. For example, the
            // third row's azimuth goes under "Row3" plus the Azimuth suffix.
            var prefix = $"Row{index + 1}";

            entries[prefix + SideshotStampKeys.Azimuth] = row.Azimuth;
            entries[prefix + SideshotStampKeys.Distance] = row.Distance;
            entries[prefix + SideshotStampKeys.Description] = row.Description;
            entries[prefix + SideshotStampKeys.TargetNorthing] = row.Northing;
            entries[prefix + SideshotStampKeys.TargetEasting] = row.Easting;
        }

        return entries;
    }

    // -------------------------------------------------------------------
    // Private
    // -------------------------------------------------------------------

    private static bool TryResolveRow(
        SideshotEncoderRowSnapshot row,
        out double northing,
        out double easting,
        out string description)
    {
        northing = 0;
        easting = 0;
        // A null description becomes empty, so the drawn text and the XData never carry null.
        description = row.Description ?? string.Empty;

        // Both coordinates must parse. Because && short-circuits, easting is not parsed when
        // northing fails, and the caller treats the row as skipped.
        return TryParseCoordinate(row.Northing, out northing)
               && TryParseCoordinate(row.Easting, out easting);
    }

    /// <summary>兩點線 + 目標圓點 + 說明文字。</summary>
    private static IReadOnlyList<ScEntity> DrawSideshotEntities(
        ScPoint station,
        ScPoint target,
        string description,
        double pointSize,
        int gmCode)
    {
        // With pointSize 2, the text height is 2, the circle radius 0.5, and the text is inserted
        // at target + (1, 1). The offset uses the raw pointSize, while the height and radius use
        // the clamped float.
        var textHeight = SafeFloat(pointSize);
        var line = new ScLine(station, target, SurveyWorkflowDefaults.SideshotLayerName, SideshotStampKeys.SideshotLineColor, SideshotStampKeys.SideshotTextColor, 0f);
        // The radius is floored at 0.001 so a tiny point size still yields a positive circle.
        var circle = new ScCircle(target, MathF.Max(textHeight / 4f, 0.001f), SurveyWorkflowDefaults.SideshotLayerName, SideshotStampKeys.SideshotCircleColor, SideshotStampKeys.SideshotTextColor, 0f);
        var text = new ScDText(
            target.Translate(pointSize / 2d, pointSize / 2d),
            description,
            textHeight,
            SurveyWorkflowDefaults.SideshotLayerName,
            SideshotStampKeys.DistanceTextColor,
            SideshotStampKeys.SideshotTextColor,
            0f,
            null);

        // The same XData record is attached to the line, circle and text, tying the three entities
        // to one row.
        var xdata = BuildSideshotXData(gmCode, description, target);
        line.SetXData(xdata);
        circle.SetXData(xdata);
        text.SetXData(xdata);

        // The order is line, circle, text, and always three entities; the division by 3 in
        // DrawSideshots depends on that count.
        return [line, circle, text];
    }

    /// <summary>XData：標記、圖層、列號、說明、目標 Y、目標 X。</summary>
    private static CadXData BuildSideshotXData(int gmCode, string description, ScPoint target)
    {
        // The item order is fixed: marker, layer, row number, description, target Y, target X.
        // Coordinates use the "R" round-trip format, so the exact double can be read back.
        return new CadXData
        {
            ApplicationName = ToolkitKey,
            Items =
            [
                CadXDataItem.FromString(SideshotQbitFieldKey.RootValue),
                CadXDataItem.FromString(SurveyWorkflowDefaults.SideshotLayerName),
                CadXDataItem.FromString(gmCode.ToString(CultureInfo.InvariantCulture)),
                CadXDataItem.FromString(description ?? string.Empty),
                CadXDataItem.FromString(target.PreciseY.ToString("R", CultureInfo.InvariantCulture)),
                CadXDataItem.FromString(target.PreciseX.ToString("R", CultureInfo.InvariantCulture)),
            ],
        };
    }

    private static void EnsureSideshotLayer(CadDrawing doc)
    {
        // An existing layer is left as found, including its colour. Only a missing layer is
        // created.
        if (doc.Layers.FindLayer(SurveyWorkflowDefaults.SideshotLayerName) is not null)
        {
            return;
        }

        doc.Layers.AddLayer(new CadLayer(
            SurveyWorkflowDefaults.SideshotLayerName,
            SideshotStampKeys.SideshotLayerColor,
            SideshotStampKeys.SideshotTextColor,
            0f));
    }

    /// <summary>文字高度 × 比例 / 1000（預設 2 與 1000）；結果不為正時用 2。</summary>
    private static double ResolveSideshotPointSize(CadNodSidecarData nodSidecar)
    {
        var values = SidecarStore.CollectStringValues(nodSidecar, ToolkitStampKeysX.PointSize);
        var textHeight = ReadDouble(values, SideshotStampKeys.TextHeight, 2d);
        var scale = ReadDouble(values, SideshotStampKeys.DrawingScale, 1000d);
        // Example: a text height of 2.5 at scale 500 gives 1.25. The defaults (2 and 1000) give 2.
        var size = textHeight * scale / 1000d;
        // Written as !(size > 0) so NaN falls back to 2 along with zero and negative sizes.
        // Infinity passes here and is handled later by SafeFloat.
        if (!(size > 0d))
        {
            return 2d;
        }

        return size;
    }

    private static double ReadDouble(IReadOnlyDictionary<string, string> values, string key, double fallback)
    {
        // Only the invariant culture is tried, matching how the stamp writes numbers. A missing
        // key or unparseable text returns the fallback.
        if (!values.TryGetValue(key, out var raw) ||
            !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return fallback;
        }

        return parsed;
    }

    /// <summary>
    /// Non-finite input gives 0.001. Finite input is clamped to [0.001, float.MaxValue] before the
    /// cast, so the float never overflows to infinity.
    /// </summary>
    private static float SafeFloat(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0.001f;
        }

        return (float)Math.Clamp(value, 0.001, float.MaxValue);
    }

    /// <summary>正規化到 0–360°。</summary>
    private static double NormalizeAzimuth(double value)
    {
        // C# % keeps the sign of the dividend, so -30 gives -30 + 360 = 330, 725 gives 5, and 360
        // gives 0.
        var mod = value % 360d;
        return mod < 0 ? mod + 360d : mod;
    }

    private static bool HasCardinalBearing(string value)
    {
        return GeneratedCardinalBearingRegex().IsMatch(value);
    }

    /// <summary>把本次繪圖設定寫入 sidecar 戳記。</summary>
    private static void WriteToolkitStamp(
        CadNodSidecarData nodSidecar,
        SideshotEncoderRequest request,
        int drawnLineCount,
        int skippedCount)
    {
        // BuildTemplateValues is an instance method, so a throwaway instance is created just to
        // call it from this static context.
        var service = new SideshotEncoder();
        var entries = service.BuildTemplateValues(request, drawnLineCount, skippedCount);
        SidecarStore.StoreValueSet(
            nodSidecar,
            SideshotQbitFieldKey.RootValue,
            entries,
            true);
    }

    /// <summary>
    /// Matches a single N, S, E or W letter in either case, anywhere in the string.
    /// </summary>
    [GeneratedRegex("[NSEW]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GeneratedCardinalBearingRegex();
}
