/*
 * Builds lot summaries from parcel XML files and boundary line segments from drawing entities.
 * ParcelReportReader reads matching elements from each source file into a case-insensitive
 * dictionary keyed by a ParcelNormalizer label. MergeParcels then folds two such dictionaries
 * together, filling only gaps after the first value. CadParcelExtractor builds segment groups in
 * two ways: by grouping tagged text entities into rows of label, bearing and distance, and by
 * walking polyline vertices on parcel layers. MergeReports combines those groups through
 * ReportValidator.AddSegment. FindParcel matches a drawing parcel to a summary by label, and falls
 * back to a match on lot number alone.
 */
namespace CadImport;

using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CloudSync2;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;

public sealed class ParcelReportReader
{
    /// <summary>
    /// Parses each file that passes SegmentLoader.IsSourceFile as XML. Any exception while opening,
    /// parsing or reading a file adds one Finding, and the loop moves on to the next file. Entries
    /// already added from the failed file before the exception stay in the result. Parcel elements
    /// with a blank lot number are skipped.
    /// </summary>
    public Dictionary<string, LotSummary> LoadParcelsFromFiles(List<SourceFile> csvFiles, List<Finding> findings, bool strict)
    {
        var reportsByKey = new Dictionary<string, LotSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in csvFiles.Where(SegmentLoader.IsSourceFile))
        {
            try
            {
                // FileShare.ReadWrite and Delete let the file be read while another process still
                // has it open for writing or deleting.
                using var stream = new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var doc = XDocument.Load(stream);
                // Descendants searches the whole tree, so a matching element counts at any depth,
                // including one nested inside another match.
                foreach (var lot in doc.Descendants().Where(IsParcelElement))
                {
                    var lotNumber = GetElementValue(lot, StringTable.cS());
                    if (string.IsNullOrWhiteSpace(lotNumber))
                    {
                        continue;
                    }

                    var block = GetElementValue(lot, StringTable.tp());
                    var parcelType = ParcelNormalizer.ResolveBlockValue(lot.Name.LocalName, lotNumber);
                    var report = GetOrAddParcel(reportsByKey, lotNumber, parcelType, block, strict);
                    report.SourceFiles.Add(item.Path);
                    // These assignments run on every matching element. When two elements resolve
                    // to the same key, the later one in document order overwrites type and block.
                    // Areas are overwritten only when the new text parses.
                    report.ParcelType = parcelType;
                    report.BlockNumber = block;

                    var claimant = GetElementValue(lot, StringTable.jC());
                    if (!string.IsNullOrWhiteSpace(claimant))
                    {
                        report.Claimants.Add(claimant);
                    }

                    if (ParcelNormalizer.TryParseNumber(GetElementValue(lot, StringTable.hT()), out var declared))
                    {
                        report.DeclaredArea = declared;
                    }

                    if (ParcelNormalizer.TryParseNumber(GetElementValue(lot, StringTable.BHo()), out var computed))
                    {
                        report.ComputedArea = computed;
                    }
                }
            }
            catch (Exception ex)
            {
                // ExpectedValue joins the failing path and the exception message, so a user can
                // tell which file was rejected.
                findings.Add(new Finding
                {
                    Severity = StringTable.CaT(),
                    Category = StringTable.GetString17775(),
                    Message = StringTable.DRA(),
                    ExpectedValue = item.Path + StringTable.bKD() + ex.Message + StringTable.Bbb(),
                    ReportStatus = StringTable.GetString17904(),
                    Recommendation = StringTable.DRa()
                });
            }
        }

        return reportsByKey;
    }

    /// <summary>
    /// CSV entries are visited before attribute entries. A scalar field is therefore taken from the
    /// CSV side whenever it has a value there, and the attribute side only fills blanks. Claimants
    /// and source files from both sides are added. Null dictionaries count as empty, and entries
    /// with a blank LotNumber are dropped.
    /// </summary>
    public static Dictionary<string, LotSummary> MergeParcels(Dictionary<string, LotSummary> csvReportParcels, Dictionary<string, LotSummary> attributeReportParcels)
    {
        var mergedReports = new Dictionary<string, LotSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var report in GetParcelsWithLotNumber(csvReportParcels).Concat(GetParcelsWithLotNumber(attributeReportParcels)))
        {
            // Keys are rebuilt with normalization on, whatever setting built the inputs. Entries
            // stored under different input keys can therefore collapse into one merged summary.
            var merged = GetOrAddParcel(mergedReports, report.LotNumber, report.ParcelType, report.BlockNumber, true);
            if (string.IsNullOrWhiteSpace(merged.ParcelType))
            {
                merged.ParcelType = report.ParcelType;
            }

            if (string.IsNullOrWhiteSpace(merged.BlockNumber))
            {
                merged.BlockNumber = report.BlockNumber;
            }

            if (!merged.DeclaredArea.HasValue && report.DeclaredArea.HasValue)
            {
                merged.DeclaredArea = report.DeclaredArea;
            }

            if (!merged.ComputedArea.HasValue && report.ComputedArea.HasValue)
            {
                merged.ComputedArea = report.ComputedArea;
            }

            foreach (var claimant in report.Claimants)
            {
                merged.Claimants.Add(claimant);
            }

            foreach (var sourceFile in report.SourceFiles)
            {
                merged.SourceFiles.Add(sourceFile);
            }
        }

        return mergedReports;
    }

    /// <summary>
    /// A new summary stores the trimmed lot number and the space-collapsed block. An existing entry
    /// is returned unchanged, so callers must set fields afterwards. When the label is blank, the
    /// normalized lot number becomes the key.
    /// </summary>
    public static LotSummary GetOrAddParcel(Dictionary<string, LotSummary> reportParcels, string lotNumber, string parcelType, string blockNumber, bool normalizeBlocks)
    {
        var key = ParcelNormalizer.BuildParcelLabel(normalizeBlocks, parcelType, lotNumber, blockNumber);
        if (string.IsNullOrWhiteSpace(key))
        {
            key = ParcelNormalizer.NormalizeBlockText(lotNumber);
        }

        if (!reportParcels.TryGetValue(key, out var report))
        {
            report = new LotSummary
            {
                LotNumber = lotNumber.Trim(),
                ParcelType = parcelType,
                BlockNumber = ParcelNormalizer.CollapseSpaces(blockNumber)
            };
            reportParcels[key] = report;
        }

        return report;
    }

    /// <summary>
    /// Tries the exact label first. If that misses, it scans every value for the same normalized
    /// lot number, ignoring case, and returns the first hit in dictionary order. When several
    /// blocks share a lot number, the fallback does not consider the block. A null dictionary
    /// yields null.
    /// </summary>
    public static LotSummary? FindParcel(Dictionary<string, LotSummary> reportParcels, DrawingParcel parcel, bool normalizeBlocks)
    {
        if (reportParcels == null)
        {
            return null;
        }

        var key = ParcelNormalizer.BuildParcelLabelFromParcel(parcel, normalizeBlocks);
        if (!string.IsNullOrWhiteSpace(key) && reportParcels.TryGetValue(key, out var directMatch))
        {
            return directMatch;
        }

        var lotKey = ParcelNormalizer.NormalizeBlockText(parcel.LotNumber);
        return reportParcels.Values.FirstOrDefault(report => string.Equals(ParcelNormalizer.NormalizeBlockText(report.LotNumber), lotKey, StringComparison.OrdinalIgnoreCase));
    }

    private static IEnumerable<LotSummary> GetParcelsWithLotNumber(Dictionary<string, LotSummary>? parcels)
    {
        return parcels == null ? Array.Empty<LotSummary>() : parcels.Values.Where(item => !string.IsNullOrWhiteSpace(item.LotNumber));
    }

    /// <summary>
    /// Matches on the local name only, ignoring case, so a namespace prefix on an element does not
    /// stop the match.
    /// </summary>
    private static bool IsParcelElement(XElement item)
    {
        return string.Equals(item.Name.LocalName, StringTable.jG(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(item.Name.LocalName, StringTable.jF(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(item.Name.LocalName, StringTable.jI(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(item.Name.LocalName, StringTable.jH(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(item.Name.LocalName, StringTable.jJ(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(item.Name.LocalName, StringTable.jq(), StringComparison.OrdinalIgnoreCase);
    }

    private static string GetElementValue(XElement parent, string elementName)
    {
        // Looks only at direct children and takes the first whose local name matches, ignoring
        // case. Value joins all text beneath that child. A missing child gives an empty string
        // rather than null.
        return (parent.Elements().FirstOrDefault(item => string.Equals(item.Name.LocalName, elementName, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty).Trim();
    }
}

public sealed class CadParcelExtractor
{
    private const string TdTableApplicationName = "SeltaNoTdTableData";

    /// <summary>
    /// Text entities with matching table XData are bucketed by polyline handle plus layer. Each
    /// bucket is split into visual rows, and each valid row becomes one segment. Layer, lot and
    /// block come from the parcel with that handle if there is one, or otherwise from the XData.
    /// </summary>
    public SourceGroup BuildCadTableReport(CadDrawing drawing, List<DrawingParcel> parcels, bool normalizeBlocks)
    {
        var result = new SourceGroup
        {
            SourceName = StringTable.GetString17828()
        };

        // Blank handles are excluded, and for duplicate handles (ignoring case) the first parcel
        // is kept, so ToDictionary never meets a repeated key.
        var labeledParcelsByHandle = parcels
            .Where(parcel => !string.IsNullOrWhiteSpace(parcel.Handle))
            .GroupBy(parcel => parcel.Handle, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var cellsByPolyline = new Dictionary<string, List<LotLabel>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in drawing.Entities)
        {
            // The XData check runs first. An entity is used only when its metadata names a
            // polyline handle and it is also a text entity.
            if (!TryGetTdTableMetadata(entity.XData, out var lotNumber, out var layerName, out var polylineHandle)
                || !TryCreateTextCell(entity, out var cell))
            {
                continue;
            }

            var key = polylineHandle + StringTable.Bbd() + layerName;
            if (!cellsByPolyline.TryGetValue(key, out var cells))
            {
                cells = new List<LotLabel>();
                cellsByPolyline[key] = cells;
            }

            // TryCreateTextCell returned true, so cell is not null here.
            cell!.LotNumber = lotNumber;
            cell.LayerName = layerName;
            cell.PolylineHandle = polylineHandle;
            cells.Add(cell);
        }

        foreach (var cells in cellsByPolyline.Values)
        {
            var rows = GroupRows(cells);
            if (rows.Count == 0)
            {
                continue;
            }

            // Every cell in a bucket has the same handle, so the first cell stands for the whole
            // bucket. A failed lookup leaves parcel null, and the XData values are used instead.
            labeledParcelsByHandle.TryGetValue(cells[0].PolylineHandle, out var parcel);
            var key = ParcelNormalizer.BuildParcelLabel(normalizeBlocks, parcel?.Layer ?? cells[0].LayerName, parcel?.LotNumber ?? cells[0].LotNumber, parcel?.BlockNumber);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            foreach (var row in rows)
            {
                if (!TryCreateSegment(row, out var segment))
                {
                    continue;
                }

                segment!.Source = StringTable.GetString17828();
                segment.SourcePath = StringTable.GetString17896();
                segment.LotKey = key;
                segment.Layer = parcel?.Layer ?? cells[0].LayerName;
                segment.Handle = parcel?.Handle ?? cells[0].PolylineHandle;
                ReportValidator.AddSegment(result, segment);
            }
        }

        return result;
    }

    /// <summary>
    /// Emits one segment per edge of each polyline on a parcel layer. A polyline is skipped when
    /// its label is blank or it has fewer than two vertices.
    /// </summary>
    public SourceGroup BuildPolylineReport(CadDrawing drawing, List<DrawingParcel> parcels, bool normalizeBlocks)
    {
        var result = new SourceGroup
        {
            SourceName = StringTable.GetString17897()
        };

        var parcelsByHandle = parcels
            .Where(parcel => !string.IsNullOrWhiteSpace(parcel.Handle))
            .GroupBy(parcel => parcel.Handle, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Only polylines on the parcel layers are used.
        foreach (var polyline in drawing.Entities.OfType<ScPolyline>().Where(item => ParcelNormalizer.ParcelLayerNames.Contains(item.LayerName)))
        {
            var handle = polyline.EnsureHandle();
            parcelsByHandle.TryGetValue(handle, out var parcel);
            // Without a matching parcel, the lot and block passed in are null, and the label
            // depends on the layer alone.
            var key = ParcelNormalizer.BuildParcelLabel(normalizeBlocks, parcel?.Layer ?? polyline.LayerName, parcel?.LotNumber, parcel?.BlockNumber);
            if (string.IsNullOrWhiteSpace(key) || polyline.Vertices.Count < 2)
            {
                continue;
            }

            // A closed polyline with n vertices also gets its closing edge, giving n segments; an
            // open one gives n-1. The modulo wraps the last edge back to vertex 0, so four closed
            // vertices end with an edge labelled from 4 to 1.
            var segmentCount = polyline.IsClosed ? polyline.Vertices.Count : polyline.Vertices.Count - 1;
            for (var i = 0; i < segmentCount; i++)
            {
                var start = polyline.Vertices[i];
                var end = polyline.Vertices[(i + 1) % polyline.Vertices.Count];
                ReportValidator.AddSegment(result, new CloudSync2.LineSegment
                {
                    Source = StringTable.GetString17897(),
                    SourcePath = StringTable.GetString17896(),
                    LotKey = key,
                    LineLabel = (i + 1) + StringTable.BBk() + ((i + 1) % polyline.Vertices.Count + 1),
                    Bearing = FormatBearing(start, end),
                    Distance = ScPoint.PreciseDistance(start, end),
                    RawDistance = ScPoint.PreciseDistance(start, end).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Layer = polyline.LayerName,
                    Handle = handle
                });
            }
        }

        return result;
    }

    /// <summary>
    /// CSV-table segments are added before polyline segments. Any handling of repeated keys is left
    /// to ReportValidator.AddSegment.
    /// </summary>
    public static SourceGroup MergeReports(SourceGroup csvAreaFeatures, SourceGroup plineAreaFeatures)
    {
        var merged = new SourceGroup
        {
            SourceName = StringTable.HK()
        };

        foreach (var segment in csvAreaFeatures.ByKey.Values.Concat(plineAreaFeatures.ByKey.Values))
        {
            ReportValidator.AddSegment(merged, segment);
        }

        return merged;
    }

    /// <summary>
    /// The out values are cleared before any early return. The application name must match, there
    /// must be at least five items, and item 1 must equal the marker string. Items 2 to 4 give the
    /// lot, layer and handle, each trimmed, and null item values become empty text. A blank handle
    /// rejects the entity.
    /// </summary>
    private static bool TryGetTdTableMetadata(CadXData xData, out string lotNumber, out string layerName, out string polylineHandle)
    {
        lotNumber = string.Empty;
        layerName = string.Empty;
        polylineHandle = string.Empty;
        if (!xData.ApplicationName.Equals(StringTable.Cxp(), StringComparison.OrdinalIgnoreCase) || xData.Items.Count < 5)
        {
            return false;
        }

        var values = xData.Items.Select(item => item.Value?.ToString() ?? string.Empty).ToList();
        if (!string.Equals(values.Count > 1 ? values[1] : string.Empty, StringTable.CYh(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        lotNumber = values.Count > 2 ? values[2].Trim() : string.Empty;
        layerName = values.Count > 3 ? values[3].Trim() : string.Empty;
        polylineHandle = values.Count > 4 ? values[4].Trim() : string.Empty;
        return !string.IsNullOrWhiteSpace(polylineHandle);
    }

    /// <summary>
    /// Any entity that is not text is rejected with a null cell. Text content goes through
    /// StripAddressNoise before it is stored.
    /// </summary>
    private static bool TryCreateTextCell(ScEntity entity, out LotLabel? cell)
    {
        cell = null;
        if (entity is not ScText text)
        {
            return false;
        }

        cell = new LotLabel
        {
            Text = ParcelNormalizer.StripAddressNoise(text.TextString),
            X = text.InsertionPoint.PreciseX,
            Y = text.InsertionPoint.PreciseY,
            Height = text.Height
        };
        return true;
    }

    /// <summary>
    /// The row tolerance is 60% of the average positive text height, with a minimum of 0.01, or 1
    /// when no height is positive. For example, heights 2.5 and 3.5 give a tolerance of 1.8. Cells
    /// at Y 10.0 and 8.5 then share a row, while a cell at 7.9 starts a new one.
    /// </summary>
    private static List<LabelRow> GroupRows(List<LotLabel> cells)
    {
        // DefaultIfEmpty leaves one null element when no cell has a positive height, and that
        // element counts as 0, so the average is 0 instead of an exception.
        var averageHeight = cells.Count == 0 ? 0 : cells.Where(cell => cell.Height > 0).DefaultIfEmpty().Average(cell => cell?.Height ?? 0);
        var rowTolerance = Math.Max(0.01, averageHeight > 0 ? averageHeight * 0.6 : 1);
        var rows = new List<LabelRow>();
        foreach (var cell in cells.OrderByDescending(item => item.Y).ThenBy(item => item.X))
        {
            // A row's Y stays at its first, highest cell and is never updated, so rows do not
            // drift downward as cells join. The earliest row within tolerance wins.
            var row = rows.FirstOrDefault(item => Math.Abs(item.Y - cell.Y) <= rowTolerance);
            if (row == null)
            {
                row = new LabelRow { Y = cell.Y };
                rows.Add(row);
            }

            row.Cells.Add(cell);
        }

        foreach (var row in rows)
        {
            // Ordering each row left to right places the label, bearing and distance in columns 0,
            // 1 and 2 for TryCreateSegment.
            row.Cells.Sort((a, b) => a.X.CompareTo(b.X));
        }

        return rows.OrderByDescending(row => row.Y).ToList();
    }

    /// <summary>
    /// Uses only the first three cells of a row and ignores any extra ones. If any of the three
    /// fails to parse, the row is rejected. RawDistance keeps the normalized distance text.
    /// </summary>
    private static bool TryCreateSegment(LabelRow row, out CloudSync2.LineSegment? segment)
    {
        segment = null;
        if (row.Cells.Count < 3)
        {
            return false;
        }

        var lineLabel = ParcelNormalizer.NormalizeLotText(row.Cells[0].Text);
        var bearingText = ParcelNormalizer.NormalizeLotText(row.Cells[1].Text);
        var distanceText = ParcelNormalizer.NormalizeLotText(row.Cells[2].Text);
        if (!ParcelNormalizer.TryParseLotLabel(lineLabel, out var normalizedLabel)
            || !ParcelNormalizer.TryNormalizeRange(bearingText, out var bearing)
            || !ParcelNormalizer.TryGetLastNumber(distanceText, out var distance))
        {
            return false;
        }

        segment = new CloudSync2.LineSegment
        {
            LineLabel = normalizedLabel,
            Bearing = bearing,
            Distance = distance,
            RawDistance = distanceText
        };
        return true;
    }

    /// <summary>
    /// Produces a quadrant bearing: the angle is measured from the north-south axis toward east or
    /// west using Atan2(|dx|, |dy|). dy = 0 counts as the north side and dx = 0 as the east side.
    /// Coincident points return a fixed string.
    /// </summary>
    private static string FormatBearing(ScPoint start, ScPoint end)
    {
        var dy = end.PreciseY - start.PreciseY;
        var dx = end.PreciseX - start.PreciseX;
        if (Math.Abs(dy) < 0.000000001 && Math.Abs(dx) < 0.000000001)
        {
            return StringTable.DRB();
        }

        var ns = dy >= 0 ? StringTable.aHG() : StringTable.BBT();
        var ew = dx >= 0 ? StringTable.aHg() : StringTable.BBp();
        var angle = Math.Atan2(Math.Abs(dx), Math.Abs(dy)) * 180.0 / Math.PI;
        var degrees = (int)Math.Floor(angle);
        // Minutes are rounded, so they can reach 60. For example, 29.9917° gives 59.5 minutes,
        // which rounds to 60 and is carried, producing 30°0'.
        var minutes = (int)Math.Round((angle - degrees) * 60.0, MidpointRounding.AwayFromZero);
        if (minutes >= 60)
        {
            degrees++;
            minutes -= 60;
        }

        return ns + StringTable.bDQ() + degrees + StringTable.X() + minutes + StringTable.bQu() + ew;
    }
}
