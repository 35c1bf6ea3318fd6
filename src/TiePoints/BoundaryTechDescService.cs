/*
 * Builds, stores, rebuilds and clears per-lot boundary technical descriptions for closed, labelled
 * polylines in a CAD drawing. Each description is a leading line from a survey-info point to the
 * first vertex, then one quadrant-bearing-and-distance line per polygon edge. The public entry
 * points collect the lot polylines and read stored records, taking the JSON file beside the
 * drawing first and the document's NOD sidecar data second. They add or repair records from
 * geometry and write the whole list back to both stores. Geometry helpers derive bearings, rounded
 * distances, shoelace areas and adjoining labels, using settings read from the same sidecar data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CadImport;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;

namespace TiePoints;

/// <summary>
/// Reads and writes technical descriptions for boundary (LOT) lots.
/// <para>Storage locations (in preference order):</para>
/// <list type="number">
///   <item>JSON sidecar <c>boundarytd.json</c> alongside the DWG file.</item>
///   <item>NOD XData in the <c>BoundaryTechDescriptions</c> SeltaNoData section.</item>
/// </list>
/// </summary>
public sealed class BoundaryTechDescService
{
    /// <summary>
    /// Shared by the JSON file and ConvertRecords. Case-insensitive matching lets keys that differ
    /// only in case still bind on read, and null properties are left out on write.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private const string BoundaryTechDescKey = "BoundaryTechDescriptions";
    private const string TechDescBoundaryKey = "TechDescBoundary";
    private const string SidecarFileName = "boundarytd.json";
    private const string LegacyMotherLotKey = "MotherLot";
    private const string LegacyTempLineKey = "tempLine";
    /// <summary>
    /// Largest perpendicular distance, in drawing units, that both ends of a lot edge may lie from
    /// a candidate line for FindAdjoiningLabel to accept it.
    /// </summary>
    private const double AdjoiningTolerance = 0.05;

    /// <summary>
    /// Syncing runs before the selection is resolved, so lots drawn since the last save are already
    /// in the record list and the lot-number list. The records are saved only when syncing changed
    /// something, so a plain load does not rewrite the file.
    /// </summary>
    public GalriNor.App.Models.Survey.TechDescBoundaryLoadState BuildLoadState(GalriNor.App.CAD.Services.CadOpenDocument document, string preferredLotNumber = null)
    {
        // This is the same section that WriteBoundaryInfo fills; its bR() entry supplies the last
        // applied lot number to ResolveSelectedLot.
        Dictionary<string, string> boundaryInfo = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.bOb());
        // GetTechDescMode falls back to iZ() when no mode is stored anywhere, so a document with
        // no stored mode opens in this mode. WriteBoundaryInfo stores iZ() whenever conformance
        // was applied.
        bool createMode = GetTechDescMode(document.NodSidecarData)
            .Equals(StringTable.iZ(), StringComparison.OrdinalIgnoreCase);
        Dictionary<string, ScPolyline> lotPolylines = GetLotPolylines(document.Engine);
        List<BoundaryTechDescRecord> records = ReadRecords(document);
        // Captured before syncing, so it reflects only what was already stored and not records
        // generated from the drawing just now.
        bool hasSavedBoundaryLots = records.Count > 0;
        // SaveRecords writes both the JSON file and the NOD data. The engine is not marked dirty
        // here, unlike in SyncBoundaries.
        if (SyncRecordsWithPolylines(document, lotPolylines, records))
        {
            SaveRecords(document, records);
        }
        string selectedLotNumber = ResolveSelectedLot(preferredLotNumber, boundaryInfo, records, lotPolylines);
        // When neither records nor polylines exist, selectedLotNumber is empty, nothing matches
        // and selectedRecord stays null.
        BoundaryTechDescRecord selectedRecord = records.FirstOrDefault((BoundaryTechDescRecord boundary) => boundary.LotNumber.Equals(selectedLotNumber, StringComparison.OrdinalIgnoreCase));
        // A missing record gives an empty line list here and an area of 0.0 in the returned state.
        List<TechDescBoundaryLineRequest> initialLines = selectedRecord?.Lines
                 .Select(ToLineRequest)
                 .ToList()
             ?? new List<TechDescBoundaryLineRequest>();
        // The plural suffix bTa() is added only when the count is not one. For example, three lots
        // give bQb() + "3" + CXP() + bTa() + aRH().
        string statusMessage = (lotPolylines.Count == 0)
            ? StringTable.CXp()
            : (StringTable.bQb() + lotPolylines.Count + StringTable.CXP() + ((lotPolylines.Count == 1) ? string.Empty : StringTable.bTa()) + StringTable.aRH());
        // The extra note appears only in this mode and only when nothing was stored before this
        // load.
        if (createMode && !hasSavedBoundaryLots)
        {
            statusMessage += StringTable.CXQ();
        }

        return new TechDescBoundaryLoadState(GetLotNumbers(records, lotPolylines), selectedLotNumber, createMode, selectedRecord?.Area ?? 0.0, initialLines, statusMessage);
    }

    /// <summary>
    /// Delegates to BuildLoadState, with the preferred lot passed explicitly instead of defaulting
    /// to null.
    /// </summary>
    public GalriNor.App.Models.Survey.TechDescBoundaryLoadState GetLoadState(GalriNor.App.CAD.Services.CadOpenDocument document, string preferredLotNumber)
    {
        return BuildLoadState(document, preferredLotNumber);
    }

    /// <summary>
    /// Writes a boundary LOT technical description back to the CAD document.
    /// Persists to the JSON sidecar (primary) and NOD XData (secondary).
    /// </summary>
    public string ApplyBoundaryRequest(GalriNor.App.CAD.Services.CadOpenDocument document, GalriNor.App.Models.Survey.TechDescBoundaryRequest request)
    {
        // Validation runs in this order: the lot number, then each line in turn (ToLineRecord
        // throws on the first bad field), then the count of remaining lines.
        if (string.IsNullOrWhiteSpace(request.SelectedLotNumber))
        {
            throw new InvalidOperationException(StringTable.CXq());
        }

        // Rows with a blank From are dropped silently before validation, so a request whose rows
        // are all blank reaches the empty-list check below.
        List<LineRecord> lines = (from line in request.Lines
                                  where !string.IsNullOrWhiteSpace(line.From)
                                  select ToLineRecord(line, GetDistanceDecimals(document.NodSidecarData))).ToList();
        if (lines.Count == 0)
        {
            throw new InvalidOperationException(StringTable.CXR());
        }

        Dictionary<string, ScPolyline> lotPolylines = GetLotPolylines(document.Engine);
        List<BoundaryTechDescRecord> records = ReadRecords(document);
        // The requested area survives only when no polyline carries this lot number. Otherwise the
        // area is recomputed from geometry and rounded to whole units with banker's rounding, so
        // 1234.5 gives 1234 and 1235.5 gives 1236.
        double area = request.Area;
        if (lotPolylines.TryGetValue(request.SelectedLotNumber, out var lotPolyline))
        {
            area = Math.Round(ComputeArea(lotPolyline), 0, MidpointRounding.ToEven);
            // Labels are positional: index 0 belongs to the leading line and index i+1 to edge i.
            // The user's rows are therefore matched to edges by their order in the request.
            List<string> adjoiningLabels = CollectAdjoiningLabels(document.Engine, lotPolyline, lines);
            for (int i = 0; i < lines.Count; i++)
            {
                string label = ((i < adjoiningLabels.Count) ? adjoiningLabels[i] : StringTable.bHP());
                // A label is overwritten only by a real geometric match; otherwise the
                // user-entered Adjoining value is kept.
                if (!string.IsNullOrWhiteSpace(label) && !label.Equals(StringTable.bHP(), StringComparison.OrdinalIgnoreCase))
                {
                    lines[i].Adjoining = label;
                }
            }
        }

        // Replaces any record whose lot number matches case-insensitively, so the previously
        // stored lines for this lot are discarded rather than merged.
        UpsertRecord(records, new BoundaryTechDescRecord
        {
            LotNumber = request.SelectedLotNumber.Trim(),
            Area = area,
            Lines = lines
        });
        // This adds records for other drawn lots that have none yet. It repairs the record just
        // written only if one of its lines has all four coordinates at zero after rounding. Its
        // result is ignored because the records are saved regardless.
        SyncRecordsWithPolylines(document, lotPolylines, records);
        SaveRecords(document, records);
        // The count passed here is taken after syncing, so it includes any records generated for
        // other lots.
        WriteBoundaryInfo(document, request.SelectedLotNumber.Trim(), request.ApplyConformance, records.Count);
        document.Engine.MarkDirty();
        if (!request.ApplyConformance)
        {
            return StringTable.CXr();
        }
        return StringTable.CXS();
    }

    /// <summary>
    /// Rebuilds stored boundary technical description records from current CAD geometry.
    /// Useful after drawing changes invalidate prior t-lines and area.
    /// </summary>
    public string SyncBoundaries(GalriNor.App.CAD.Services.CadOpenDocument document)
    {
        // Records for lots that no longer exist in the drawing are kept, because syncing only adds
        // and repairs.
        Dictionary<string, ScPolyline> lotPolylines = GetLotPolylines(document.Engine);
        List<BoundaryTechDescRecord> records = ReadRecords(document);
        if (SyncRecordsWithPolylines(document, lotPolylines, records))
        {
            SaveRecords(document, records);
            document.Engine.MarkDirty();
            return StringTable.CXs();
        }

        return StringTable.CXT();
    }

    /// <summary>
    /// Clears all boundary technical description data (NOD XData, JSON sidecar and stored mode).
    /// </summary>
    public string ClearBoundaryData(GalriNor.App.CAD.Services.CadOpenDocument document)
    {
        // bpy() is the key SaveRecords writes the record list under, and bOb() is the section
        // WriteBoundaryInfo fills. Removing both leaves ReadRecords and BuildLoadState with
        // nothing stored in the NOD data.
        document.NodSidecarData.SeltaNoData.Remove(StringTable.bpy());
        document.NodSidecarData.SeltaNoData.Remove(StringTable.bOb());
        // With the stored mode removed, GetTechDescMode goes on to the section lookups and,
        // failing those, to its iZ() default.
        if (document.NodSidecarData.Dictionaries.TryGetValue(StringTable.boq(), out var modeSettings))
        {
            modeSettings.Remove(StringTable.bUM());
        }

        string sidecarPath = GetSidecarPath(document);
        // The file is deleted only when a drawing path resolves and the file exists. Documents
        // with no path have only NOD data to clear.
        if (!string.IsNullOrWhiteSpace(sidecarPath) && File.Exists(sidecarPath))
        {
            File.Delete(sidecarPath);
        }

        document.Engine.MarkDirty();
        return StringTable.CXt();
    }

    /// <summary>
    /// Works from the drawing's lots only, so records with no matching polyline pass through
    /// untouched. A missing record is built from geometry. A record with any all-zero line gets
    /// coordinates copied by index for the shorter of the two line lists, and blank or bHP()
    /// adjoining values filled in. Its area is also replaced. A stored record with no lines counts
    /// as missing coordinates, but its copy loop runs zero times, so only its area changes.
    /// </summary>
    private static bool SyncRecordsWithPolylines(GalriNor.App.CAD.Services.CadOpenDocument document, Dictionary<string, ScPolyline> lotPolylines, List<BoundaryTechDescRecord> records)
    {
        bool changed = false;
        foreach (KeyValuePair<string, ScPolyline> lotEntry in lotPolylines)
        {
            // Keys in lotPolylines are already trimmed, while stored lot numbers are compared as
            // stored, case-insensitively.
            BoundaryTechDescRecord existingRecord = records.FirstOrDefault(delegate (BoundaryTechDescRecord boundary) { return boundary.LotNumber.Equals(lotEntry.Key, StringComparison.OrdinalIgnoreCase); });
            if (existingRecord == null)
            {
                records.Add(BuildRecord(document, lotEntry.Key, lotEntry.Value));
                changed = true;
            }
            else if (HasMissingCoordinates(existingRecord.Lines))
            {
                BoundaryTechDescRecord rebuiltRecord = BuildRecord(document, lotEntry.Key, lotEntry.Value);
                for (int i = 0; i < Math.Min(existingRecord.Lines.Count, rebuiltRecord.Lines.Count); i++)
                {
                    existingRecord.Lines[i].FromY = rebuiltRecord.Lines[i].FromY;
                    existingRecord.Lines[i].FromX = rebuiltRecord.Lines[i].FromX;
                    existingRecord.Lines[i].ToY = rebuiltRecord.Lines[i].ToY;
                    existingRecord.Lines[i].ToX = rebuiltRecord.Lines[i].ToX;
                    if (string.IsNullOrWhiteSpace(existingRecord.Lines[i].Adjoining) || existingRecord.Lines[i].Adjoining.Equals(StringTable.bHP(), StringComparison.OrdinalIgnoreCase))
                    {
                        existingRecord.Lines[i].Adjoining = rebuiltRecord.Lines[i].Adjoining;
                    }
                }

                existingRecord.Area = rebuiltRecord.Area;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// The area uses the same whole-unit banker's rounding as ApplyBoundaryRequest, so generated
    /// and applied records agree.
    /// </summary>
    private static BoundaryTechDescRecord BuildRecord(GalriNor.App.CAD.Services.CadOpenDocument document, string lotNumber, ScPolyline lotPolyline)
    {
        List<LineRecord> lines = BuildLines(document, lotPolyline);
        return new BoundaryTechDescRecord
        {
            LotNumber = lotNumber,
            Area = Math.Round(ComputeArea(lotPolyline), 0, MidpointRounding.ToEven),
            Lines = lines
        };
    }

    /// <summary>
    /// Produces the leading line (bou() to "1") followed by one line per edge that TryGetSegment
    /// accepts. An empty polyline yields no lines, so no adjoining lookup is done.
    /// </summary>
    private static List<LineRecord> BuildLines(GalriNor.App.CAD.Services.CadOpenDocument document, ScPolyline lotPolyline)
    {
        List<LineRecord> lines = new List<LineRecord>();
        if (lotPolyline.Vertices.Count == 0)
        {
            return lines;
        }

        Dictionary<string, string> surveyInfo = SurveyInfoSidecar.ReadSurveyDictionary(document.NodSidecarData);
        // Each coordinate takes the first of its two keys that parses. If neither parses, it is
        // 0.0, and the leading line then starts at the drawing origin.
        double tiePointY = ParseFirstNumber(surveyInfo, StringTable.BrT(), StringTable.buN());
        double tiePointX = ParseFirstNumber(surveyInfo, StringTable.Brt(), StringTable.bun());
        int decimals = GetDistanceDecimals(document.NodSidecarData);
        ScPoint firstVertex = lotPolyline.Vertices[0];
        AddLine(lines, StringTable.bou(), 1.ToString(CultureInfo.InvariantCulture), tiePointX, tiePointY, firstVertex.PreciseX, firstVertex.PreciseY, decimals, document.NodSidecarData);
        for (int i = 0; i < lotPolyline.SegmentCount; i++)
        {
            if (lotPolyline.TryGetSegment(i, out var segmentStart, out var segmentEnd))
            {
                // The last segment's "to" station wraps to vertex 1 once i+2 exceeds the
                // vertex count. A segment that TryGetSegment rejects leaves a gap in numbering,
                // and later labels shift against segments.
                AddLine(lines, (i + 1).ToString(CultureInfo.InvariantCulture), i + 2 > lotPolyline.Vertices.Count ? 1.ToString(CultureInfo.InvariantCulture) : (i + 2).ToString(CultureInfo.InvariantCulture), segmentStart.PreciseX, segmentStart.PreciseY, segmentEnd.PreciseX, segmentEnd.PreciseY, decimals, document.NodSidecarData);
            }
        }

        // This overwrites Adjoining on every line, including the leading line, which receives
        // bPF() from slot 0.
        IReadOnlyList<string> adjoiningLabels = CollectAdjoiningLabels(document.Engine, lotPolyline, lines);
        for (int j = 0; j < lines.Count; j++)
        {
            lines[j].Adjoining = ((j < adjoiningLabels.Count) ? adjoiningLabels[j] : StringTable.bHP());
        }

        return lines;
    }

    /// <summary>
    /// The azimuth is measured clockwise from +Y. Atan2 takes dx before dy, so dx=1, dy=1 gives 45,
    /// and dx=-1, dy=0 gives -90, which is shifted to 270. Coordinates are rounded to the same
    /// decimals as the distance.
    /// </summary>
    private static void AddLine(List<LineRecord> lines, string from, string to, double fromX, double fromY, double toX, double toY, int decimals, CadNodSidecarData sidecar)
    {
        double deltaX = toX - fromX;
        double deltaY = toY - fromY;
        double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        double azimuth = Math.Atan2(deltaX, deltaY) * (180.0 / Math.PI);
        if (azimuth < 0.0)
        {
            azimuth += 360.0;
        }

        Bearing bearing = ToBearing(azimuth, sidecar);
        lines.Add(new LineRecord
        {
            From = from,
            To = to,
            NS = bearing.Ns,
            Degrees = bearing.Degrees,
            Minutes = bearing.Minutes,
            EW = bearing.Ew,
            Distance = FormatDistance(distance, decimals),
            FromY = Math.Round(fromY, decimals, MidpointRounding.ToEven),
            FromX = Math.Round(fromX, decimals, MidpointRounding.ToEven),
            ToY = Math.Round(toY, decimals, MidpointRounding.ToEven),
            ToX = Math.Round(toX, decimals, MidpointRounding.ToEven)
        });
    }

    /// <summary>
    /// Slot 0 holds bPF() for the leading line. Each later slot matches an edge index, and a
    /// rejected edge still takes a bHP() slot. The list is padded with bHP() to at least
    /// lines.Count, so callers can index it by line position.
    /// </summary>
    private static List<string> CollectAdjoiningLabels(CadDrawing drawing, ScPolyline lotPolyline, IReadOnlyList<LineRecord> lines)
    {
        List<string> labels = new List<string>();
        // An empty result makes callers fall back to bHP() through their own bounds checks.
        if (lines.Count == 0)
        {
            return labels;
        }

        labels.Add(StringTable.bPF());
        for (int i = 0; i < lotPolyline.SegmentCount; i++)
        {
            if (!lotPolyline.TryGetSegment(i, out var segmentStart, out var segmentEnd))
            {
                labels.Add(StringTable.bHP());
            }
            else
            {
                labels.Add(FindAdjoiningLabel(drawing, segmentStart, segmentEnd));
            }
        }

        // Padding covers requests with more rows than edges plus one. Without it, those rows would
        // depend on the callers' bounds checks alone.
        while (labels.Count < lines.Count)
        {
            labels.Add(StringTable.bHP());
        }

        return labels;
    }

    /// <summary>
    /// Scans lines on layer bvy() in entity order and returns the first overlapping line's label
    /// that is neither blank nor bHP(). Later matches are never considered.
    /// </summary>
    private static string FindAdjoiningLabel(CadDrawing drawing, GalriNor.App.CAD.Entities.ScPoint segmentStart, GalriNor.App.CAD.Entities.ScPoint segmentEnd)
    {
        foreach (ScLine item in drawing.Entities.OfType<ScLine>().Where(delegate (GalriNor.App.CAD.Entities.ScLine line) { return line.LayerName.Equals(StringTable.bvy(), StringComparison.OrdinalIgnoreCase); }))
        {
            if (IsCollinearOverlap(segmentStart, segmentEnd, item.Start, item.End, AdjoiningTolerance))
            {
                string label = GetEntityLabel(item);
                if (!string.IsNullOrWhiteSpace(label) && !label.Equals(StringTable.bHP(), StringComparison.OrdinalIgnoreCase))
                {
                    return label;
                }
            }
        }

        return StringTable.bHP();
    }

    /// <summary>
    /// Three tests must all pass: near-parallel directions in either sense, both segment ends
    /// within tolerance of the candidate's infinite line, and a projected overlap longer than 0.1
    /// units. Pieces shorter than 0.001 are rejected outright.
    /// </summary>
    private static bool IsCollinearOverlap(ScPoint segmentStart, ScPoint segmentEnd, ScPoint lineStart, ScPoint lineEnd, double tolerance)
    {
        double segmentDx = segmentEnd.PreciseX - segmentStart.PreciseX;
        double segmentDy = segmentEnd.PreciseY - segmentStart.PreciseY;
        double lineDx = lineEnd.PreciseX - lineStart.PreciseX;
        double lineDy = lineEnd.PreciseY - lineStart.PreciseY;
        double segmentLength = Math.Sqrt(segmentDx * segmentDx + segmentDy * segmentDy);
        double lineLength = Math.Sqrt(lineDx * lineDx + lineDy * lineDy);
        if (segmentLength < 0.001 || lineLength < 0.001)
        {
            return false;
        }

        // The absolute dot product of the unit vectors must be at least 0.9, which allows about
        // 25.8 degrees of skew either way. For example, the edge (0,0)-(10,0) against the line
        // (0,0.02)-(10,0.02) gives a dot of 1, distances of 0.02 and an overlap of 10, so it
        // matches.
        if (Math.Abs(Math.Abs(segmentDx / segmentLength * (lineDx / lineLength) + segmentDy / segmentLength * (lineDy / lineLength)) - 1.0) > 0.1)
        {
            return false;
        }

        return DistanceToLine(segmentStart, lineStart, lineEnd) <= tolerance && DistanceToLine(segmentEnd, lineStart, lineEnd) <= tolerance && OverlapLength(segmentStart, segmentEnd, lineStart, lineEnd) > 0.1;
    }

    /// <summary>
    /// Perpendicular distance to the infinite line through the two points, computed as the cross
    /// product divided by the line length. For the line (0,0)-(4,0) and the point (2,3): |4*3 -
    /// 0*2| / 4 = 3. A near-zero-length line falls back to the distance to its start point.
    /// </summary>
    private static double DistanceToLine(ScPoint point, ScPoint lineStart, ScPoint lineEnd)
    {
        double lineDx = lineEnd.PreciseX - lineStart.PreciseX;
        double lineDy = lineEnd.PreciseY - lineStart.PreciseY;
        double lineLength = Math.Sqrt(lineDx * lineDx + lineDy * lineDy);
        if (lineLength < 0.001)
        {
            return ScPoint.Distance(point, lineStart);
        }

        double pointDx = point.PreciseX - lineStart.PreciseX;
        double pointDy = point.PreciseY - lineStart.PreciseY;
        return Math.Abs(lineDx * pointDy - lineDy * pointDx) / lineLength;
    }

    /// <summary>
    /// Projects both segment ends onto the line's direction, measured from lineStart, and clamps
    /// the interval to [0, lineLength]. For the line (0,0)-(10,0) and the segment (8,0)-(15,0), the
    /// projections 8 and 15 clamp to 8..10, giving 2. A segment lying wholly beyond the line gives
    /// 0.
    /// </summary>
    private static double OverlapLength(ScPoint segmentStart, ScPoint segmentEnd, ScPoint lineStart, ScPoint lineEnd)
    {
        double lineDx = lineEnd.PreciseX - lineStart.PreciseX;
        double lineDy = lineEnd.PreciseY - lineStart.PreciseY;
        double lineLength = Math.Sqrt(lineDx * lineDx + lineDy * lineDy);
        if (lineLength < 0.001)
        {
            return 0.0;
        }

        double unitX = lineDx / lineLength;
        double unitY = lineDy / lineLength;
        double startProjection = (segmentStart.PreciseX - lineStart.PreciseX) * unitX + (segmentStart.PreciseY - lineStart.PreciseY) * unitY;
        double endProjection = (segmentEnd.PreciseX - lineStart.PreciseX) * unitX + (segmentEnd.PreciseY - lineStart.PreciseY) * unitY;
        if (startProjection > endProjection)
        {
            double swap = endProjection;
            endProjection = startProjection;
            startProjection = swap;
        }

        double overlapStart = Math.Max(0.0, startProjection);
        double overlapEnd = Math.Min(lineLength, endProjection);
        return Math.Max(0.0, overlapEnd - overlapStart);
    }

    /// <summary>
    /// Only closed polylines on layer jG() with a non-blank label count. Keys are trimmed and
    /// case-insensitive, so when two lots share a label, the later one in entity order wins.
    /// </summary>
    private static Dictionary<string, ScPolyline> GetLotPolylines(CadDrawing drawing)
    {
        Dictionary<string, ScPolyline> lotPolylines = new Dictionary<string, ScPolyline>(StringComparer.OrdinalIgnoreCase);
        foreach (ScPolyline item in drawing.Entities.OfType<ScPolyline>())
        {
            if (item.IsClosed && item.LayerName.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
            {
                string lotNumber = GetEntityLabel(item);
                if (!string.IsNullOrWhiteSpace(lotNumber))
                {
                    lotPolylines[lotNumber.Trim()] = item;
                }
            }
        }

        return lotPolylines;
    }

    /// <summary>
    /// Returns the first non-blank string item (XData group code 1000), trimmed. Returns empty when
    /// the XData belongs to any application other than bLc() or has no such item.
    /// </summary>
    private static string GetEntityLabel(GalriNor.App.CAD.Entities.ScEntity entity)
    {
        if (!entity.XData.ApplicationName.Equals(StringTable.bLc(), StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return entity.XData.Items.FirstOrDefault(delegate (GalriNor.App.CAD.Models.CadXDataItem item) { return item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue); })?.StringValue?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Any read or parse failure on the file is swallowed and treated as no records. The NOD value
    /// is used only when the file produced zero records, so a file holding an empty list also falls
    /// back to it.
    /// </summary>
    private static List<BoundaryTechDescRecord> ReadRecords(GalriNor.App.CAD.Services.CadOpenDocument document)
    {
        List<BoundaryTechDescRecord> records = new List<BoundaryTechDescRecord>();
        string sidecarPath = GetSidecarPath(document);
        if (!string.IsNullOrWhiteSpace(sidecarPath) && File.Exists(sidecarPath))
        {
            try
            {
                string json = File.ReadAllText(sidecarPath);
                records.AddRange(JsonSerializer.Deserialize<List<BoundaryTechDescRecord>>(json, JsonOptions) ?? new List<BoundaryTechDescRecord>());
            }
            catch
            {
            }
        }

        if (records.Count == 0 && document.NodSidecarData.SeltaNoData.TryGetValue(StringTable.bpy(), out var storedValue))
        {
            records.AddRange(ConvertRecords(storedValue));
        }

        return records;
    }

    /// <summary>
    /// The stored value is an arbitrary object, such as the nested dictionaries SaveRecords writes.
    /// Serializing it to a JsonNode and deserializing that text lets dictionary keys bind to record
    /// properties by name. Any failure gives an empty list.
    /// </summary>
    private static List<BoundaryTechDescRecord> ConvertRecords(object value)
    {
        try
        {
            JsonNode jsonNode = JsonSerializer.SerializeToNode(value, JsonOptions);
            return (jsonNode != null) ? (JsonSerializer.Deserialize<List<BoundaryTechDescRecord>>(jsonNode.ToJsonString(), JsonOptions) ?? new List<BoundaryTechDescRecord>()) : new List<BoundaryTechDescRecord>();
        }
        catch
        {
            return new List<BoundaryTechDescRecord>();
        }
    }

    /// <summary>
    /// Writes two shapes: nested dictionaries keyed by StringTable names into the NOD data, and the
    /// record classes serialized directly into the file. Unlike in ReadRecords, file errors here
    /// are not caught.
    /// </summary>
    private static void SaveRecords(GalriNor.App.CAD.Services.CadOpenDocument document, IReadOnlyList<BoundaryTechDescRecord> records)
    {
        document.NodSidecarData.ApplicationName = StringTable.ZU();
        document.NodSidecarData.SeltaNoData[StringTable.bpy()] = records.Select(delegate (BoundaryTechDescRecord boundary)
        {
            return new Dictionary<string, object>
            {
                [StringTable.cS()] = boundary.LotNumber,
                [StringTable.hT()] = boundary.Area,
                [StringTable.@do()] = boundary.Lines.Select(delegate (LineRecord line)
                {
                    return new Dictionary<string, object>
                    {
                        [StringTable.bu()] = line.From,
                        [StringTable.bv()] = line.To,
                        [StringTable.IA()] = line.NS,
                        [StringTable.Bfp()] = line.Degrees,
                        [StringTable.BfQ()] = line.Minutes,
                        [StringTable.Ib()] = line.EW,
                        [StringTable.IC()] = line.Distance,
                        [StringTable.Ert()] = line.FromY,
                        [StringTable.ErU()] = line.FromX,
                        [StringTable.Eru()] = line.ToY,
                        [StringTable.ErV()] = line.ToX,
                        [StringTable.BfR()] = line.Adjoining
                    };
                }).ToList()
            };
        }).ToList();
        string sidecarPath = GetSidecarPath(document);
        if (!string.IsNullOrWhiteSpace(sidecarPath))
        {
            // GetSidecarPath returns a path only when it could combine a non-blank directory, so
            // the directory name here is never blank.
            Directory.CreateDirectory(Path.GetDirectoryName(sidecarPath));
            File.WriteAllText(sidecarPath, JsonSerializer.Serialize(records, JsonOptions));
        }
    }

    /// <summary>
    /// Replaces the bOb() section. Its bR() lot number and bUM() mode are what BuildLoadState reads
    /// back on the next load. The timestamp uses the current culture's default format.
    /// </summary>
    private static void WriteBoundaryInfo(GalriNor.App.CAD.Services.CadOpenDocument document, string lotNumber, bool applyConformance, int recordCount)
    {
        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.lE()] = StringTable.aXy(),
            [StringTable.bUY()] = StringTable.CXU(),
            [StringTable.bWE()] = StringTable.aXY(),
            [StringTable.bWe()] = StringTable.bOb(),
            [StringTable.bWF()] = StringTable.CXu(),
            [StringTable.bR()] = lotNumber,
            [StringTable.bUM()] = (applyConformance ? StringTable.iZ() : StringTable.iy()),
            [StringTable.CXV()] = recordCount.ToString(CultureInfo.InvariantCulture),
            [StringTable.CXv()] = StringTable.bpy(),
            [StringTable.CXW()] = StringTable.bpk(),
            [StringTable.boR()] = StringTable.aXy(),
            [StringTable.bSH()] = (applyConformance ? StringTable.CXX() : StringTable.CXw()),
            [StringTable.bor()] = DateTimeOffset.UtcNow.ToString()
        };
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.bOb(), values, true);
    }

    /// <summary>
    /// Lookup order: the bUM() entry of the boq() dictionary, then bUM() in each of the six
    /// sections in array order, then iZ(). Values are trimmed and blank entries are skipped.
    /// </summary>
    private static string GetTechDescMode(GalriNor.App.CAD.Models.CadNodSidecarData sidecar)
    {
        if (sidecar.Dictionaries.TryGetValue(StringTable.boq(), out var modeSettings) && modeSettings.TryGetValue(StringTable.bUM(), out var storedMode) && !string.IsNullOrWhiteSpace(Convert.ToString(storedMode, CultureInfo.InvariantCulture)))
        {
            return Convert.ToString(storedMode, CultureInfo.InvariantCulture).Trim();
        }

        string[] sectionKeys = new string[6]
        {
            StringTable.bOb(),
            StringTable.bVh(),
            StringTable.axi(),
            StringTable.pl(),
            StringTable.aYc(),
            StringTable.axb()
        };
        foreach (string key in sectionKeys)
        {
            Dictionary<string, string> sectionValues = SidecarStore.CollectSurveyValues(sidecar, key);
            if (sectionValues.TryGetValue(StringTable.bUM(), out var mode) && !string.IsNullOrWhiteSpace(mode))
            {
                return mode.Trim();
            }
        }

        return StringTable.iZ();
    }

    /// <summary>
    /// Preference order: the caller's lot, the lot stored in boundary info, the first record with a
    /// non-blank lot number, the first polyline key, then empty. Each of the first two must exist
    /// among records or polylines.
    /// </summary>
    private static string ResolveSelectedLot(string preferredLotNumber, IReadOnlyDictionary<string, string> boundaryInfo, IReadOnlyList<BoundaryTechDescRecord> records, IReadOnlyDictionary<string, ScPolyline> lotPolylines)
    {
        if (LotExists(preferredLotNumber, records, lotPolylines))
        {
            return preferredLotNumber.Trim();
        }

        if (boundaryInfo.TryGetValue(StringTable.bR(), out var storedLotNumber) && LotExists(storedLotNumber, records, lotPolylines))
        {
            return storedLotNumber.Trim();
        }

        return records.FirstOrDefault(delegate (BoundaryTechDescRecord boundary) { return !string.IsNullOrWhiteSpace(boundary.LotNumber); })?.LotNumber ?? lotPolylines.Keys.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Blank input never matches. Otherwise the trimmed value is looked up case-insensitively in
    /// the records and the polyline keys.
    /// </summary>
    private static bool LotExists(string lotNumber, IReadOnlyList<BoundaryTechDescRecord> records, IReadOnlyDictionary<string, ScPolyline> lotPolylines)
    {
        if (string.IsNullOrWhiteSpace(lotNumber))
        {
            return false;
        }

        string trimmedLotNumber = lotNumber.Trim();
        return records.Any(delegate (BoundaryTechDescRecord boundary) { return boundary.LotNumber.Equals(trimmedLotNumber, StringComparison.OrdinalIgnoreCase); }) || lotPolylines.ContainsKey(trimmedLotNumber);
    }

    /// <summary>
    /// Record lot numbers come first in stored order, followed by polyline labels not already
    /// present. Deduplication is case-insensitive and keeps the first spelling seen.
    /// </summary>
    private static IReadOnlyList<string> GetLotNumbers(IReadOnlyList<BoundaryTechDescRecord> records, IReadOnlyDictionary<string, ScPolyline> lotPolylines)
    {
        return records.Select(delegate (BoundaryTechDescRecord boundary) { return boundary.LotNumber; }).Concat(lotPolylines.Keys)
            .Where(delegate (string label) { return !string.IsNullOrWhiteSpace(label); })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void UpsertRecord(List<BoundaryTechDescRecord> records, BoundaryTechDescRecord record)
    {
        int index = records.FindIndex(delegate (BoundaryTechDescRecord boundary) { return boundary.LotNumber.Equals(record.LotNumber, StringComparison.OrdinalIgnoreCase); });
        if (index >= 0)
        {
            records[index] = record;
        }
        else
        {
            records.Add(record);
        }
    }

    /// <summary>
    /// A null or empty list counts as missing, as does any line whose four coordinates are exactly
    /// zero. Coordinates are rounded when stored, so tiny values near the origin can also land
    /// here.
    /// </summary>
    private static bool HasMissingCoordinates(IReadOnlyList<LineRecord> lines)
    {
        if (lines != null && lines.Count != 0)
        {
            return lines.Any(delegate (LineRecord line) { return line.FromY == 0.0 && line.FromX == 0.0 && line.ToY == 0.0 && line.ToX == 0.0; });
        }

        return true;
    }

    /// <summary>
    /// From is uppercased and must equal bou() or parse as an integer. To is trimmed only, not
    /// uppercased, and must be an integer. NS and EW must each be one of two StringTable values.
    /// Degrees must be 0–90 and minutes 0–59. Coordinates are rounded to the distance decimals, and
    /// a blank Adjoining becomes bHP().
    /// </summary>
    private static LineRecord ToLineRecord(TechDescBoundaryLineRequest request, int decimals)
    {
        string from = (request.From ?? string.Empty).Trim().ToUpperInvariant();
        int parsedStation;
        if (from != StringTable.bou() && !int.TryParse(from, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedStation))
        {
            throw new InvalidOperationException(StringTable.CXx());
        }

        string to = (request.To ?? string.Empty).Trim();
        if (!int.TryParse(to, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedStation))
        {
            throw new InvalidOperationException(StringTable.CXY());
        }

        string northSouth = (request.Ns ?? string.Empty).Trim().ToUpperInvariant();
        if (northSouth != StringTable.aHG() && northSouth != StringTable.BBT())
        {
            throw new InvalidOperationException(StringTable.CXy());
        }

        if (!int.TryParse(request.Degrees, NumberStyles.Integer, CultureInfo.InvariantCulture, out var degrees) || degrees < 0 || degrees > 90)
        {
            throw new InvalidOperationException(StringTable.CXZ());
        }

        if (!int.TryParse(request.Minutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) || minutes < 0 || minutes > 59)
        {
            throw new InvalidOperationException(StringTable.CXz());
        }

        string eastWest = (request.Ew ?? string.Empty).Trim().ToUpperInvariant();
        if (eastWest != StringTable.aHg() && eastWest != StringTable.BBp())
        {
            throw new InvalidOperationException(StringTable.CxA());
        }

        // The distance is parsed as a plain invariant number first, then with the current culture,
        // then as an invariant number with group separators. Input such as "1,234" is not a plain
        // invariant number, so its meaning depends on the current culture.
        if (!double.TryParse(request.Distance, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance) && !double.TryParse(request.Distance, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out distance) && !double.TryParse(request.Distance, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out distance))
        {
            throw new InvalidOperationException(StringTable.Cxa());
        }

        // Zero and negative distances get the same message as unparsable text.
        if (distance <= 0.0)
        {
            throw new InvalidOperationException(StringTable.Cxa());
        }

        return new LineRecord
        {
            From = from,
            To = to,
            NS = northSouth,
            Degrees = degrees.ToString(CultureInfo.InvariantCulture),
            Minutes = minutes.ToString(CultureInfo.InvariantCulture),
            EW = eastWest,
            Distance = FormatDistance(distance, decimals),
            FromY = Math.Round(request.FromY, decimals, MidpointRounding.ToEven),
            FromX = Math.Round(request.FromX, decimals, MidpointRounding.ToEven),
            ToY = Math.Round(request.ToY, decimals, MidpointRounding.ToEven),
            ToX = Math.Round(request.ToX, decimals, MidpointRounding.ToEven),
            Adjoining = (string.IsNullOrWhiteSpace(request.Adjoining) ? StringTable.bHP() : request.Adjoining.Trim())
        };
    }

    /// <summary>
    /// A field-for-field copy with no reformatting, so the values come back to the caller exactly
    /// as stored.
    /// </summary>
    private static TechDescBoundaryLineRequest ToLineRequest(LineRecord line)
    {
        return new TechDescBoundaryLineRequest
        {
            From = line.From,
            To = line.To,
            Ns = line.NS,
            Degrees = line.Degrees,
            Minutes = line.Minutes,
            Ew = line.EW,
            Distance = line.Distance,
            FromY = line.FromY,
            FromX = line.FromX,
            ToY = line.ToY,
            ToX = line.ToX,
            Adjoining = line.Adjoining
        };
    }

    /// <summary>
    /// Converts an azimuth into quadrant parts with an angle of 0–90. Below 90 gives aHG()/aHg()
    /// with the angle itself. 90 to 180 gives BBT()/aHg() with 180 minus the azimuth. Below 270
    /// gives BBT()/BBp() with the azimuth minus 180. The rest gives aHG()/BBp() with 360 minus the
    /// azimuth. For example, 135 gives BBT(), 45, aHg().
    /// </summary>
    private static Bearing ToBearing(double azimuth, CadNodSidecarData sidecar)
    {
        double normalized = ((azimuth % 360.0) + 360.0) % 360.0;
        string northSouth;
        string eastWest;
        double angle;
        if (normalized < 90.0)
        {
            northSouth = StringTable.aHG();
            eastWest = StringTable.aHg();
            angle = normalized;
        }
        else if (normalized <= 180.0)
        {
            northSouth = StringTable.BBT();
            eastWest = StringTable.aHg();
            angle = 180.0 - normalized;
        }
        else if (normalized < 270.0)
        {
            northSouth = StringTable.BBT();
            eastWest = StringTable.BBp();
            angle = normalized - 180.0;
        }
        else
        {
            northSouth = StringTable.aHG();
            eastWest = StringTable.BBp();
            angle = 360.0 - normalized;
        }

        (string Degrees, string Minutes) formatted = FormatDegreesMinutes(angle, sidecar);
        string degrees = formatted.Degrees;
        string minutes = formatted.Minutes;
        return new Bearing(northSouth, degrees, minutes, eastWest);
    }

    /// <summary>
    /// The format is read from settings under Bnb(), defaulting to bPM(). When the normalized
    /// format contains CDc(), minutes are truncated, but leftover seconds that round to 60 add a
    /// minute. Otherwise minutes are rounded. Sixty minutes carry into the degrees in both
    /// branches.
    /// </summary>
    private static (string Degrees, string Minutes) FormatDegreesMinutes(double angle, CadNodSidecarData sidecar)
    {
        string angleFormat = ReadSetting(sidecar, StringTable.Bnb(), StringTable.bPM());
        double normalized = ((angle % 360.0) + 360.0) % 360.0;
        int wholeDegrees = (int)Math.Floor(normalized);
        double fraction = normalized - wholeDegrees;
        // Truncating example: 12.99999 gives 59.9994 minutes, truncated to 59. The leftover 0.9994
        // minutes is 59.964 seconds, which rounds to 60, so the minutes become 60 and carry,
        // giving 13 degrees 0 minutes. The rounding branch reaches the same result for this input.
        if (NormalizeFormat(angleFormat).Contains(StringTable.CDc(), StringComparison.OrdinalIgnoreCase))
        {
            int truncatedMinutes = (int)Math.Floor(fraction * 60.0);
            if ((int)Math.Round((fraction * 60.0 - truncatedMinutes) * 60.0, MidpointRounding.AwayFromZero) >= 60)
            {
                truncatedMinutes++;
            }

            if (truncatedMinutes >= 60)
            {
                truncatedMinutes = 0;
                wholeDegrees++;
            }

            return (wholeDegrees.ToString(CultureInfo.InvariantCulture), truncatedMinutes.ToString(CultureInfo.InvariantCulture));
        }

        int degrees = wholeDegrees;
        int roundedMinutes = (int)Math.Round(fraction * 60.0, MidpointRounding.AwayFromZero);
        if (roundedMinutes >= 60)
        {
            roundedMinutes = 0;
            degrees++;
        }

        return (degrees.ToString(CultureInfo.InvariantCulture), roundedMinutes.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A null input gives an empty string. The Replace calls run before the trim and uppercase, so
    /// the CIu() swap is case-insensitive and the bDQ() removal is exact.
    /// </summary>
    private static string NormalizeFormat(string format)
    {
        return (format ?? string.Empty)
            .Replace(StringTable.CIu(), StringTable.X(), StringComparison.OrdinalIgnoreCase)
            .Replace(StringTable.bDQ(), string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToUpperInvariant();
    }

    /// <summary>
    /// Reads the setting under BNZ() and clamps it to 0–8, so "12" gives 8 and "-1" gives 0. Text
    /// that does not parse as an integer gives 2.
    /// </summary>
    private static int GetDistanceDecimals(CadNodSidecarData sidecar)
    {
        return int.TryParse(ReadSetting(sidecar, StringTable.BNZ(), StringTable.aZr()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var decimals) ? Math.Clamp(decimals, 0, 8) : 2;
    }

    /// <summary>
    /// Settings come from the pl() section. A missing or blank value yields the supplied default.
    /// </summary>
    private static string ReadSetting(CadNodSidecarData sidecar, string key, string defaultValue)
    {
        if (!SidecarStore.CollectStringValues(sidecar, StringTable.pl()).TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return value;
    }

    /// <summary>
    /// Each key is tried with three parses in turn: invariant, current culture with group
    /// separators, then invariant with group separators. A key that is present but unparsable moves
    /// on to the next key, and 0.0 is returned when none succeed.
    /// </summary>
    private static double ParseFirstNumber(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (values.TryGetValue(key, out var value) && (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result) || double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result)))
            {
                return result;
            }
        }

        return 0.0;
    }

    /// <summary>
    /// Rounds twice: first the double to decimals+1 places, then a decimal parsed from its
    /// invariant text to decimals places with banker's rounding. With 2 decimals, 12.3449 becomes
    /// 12.345 and then 12.34, while 12.355 becomes 12.36. A whole distance prints as "5", not
    /// "5.00".
    /// </summary>
    private static string FormatDistance(double distance, int decimals)
    {
        double rounded = Math.Round(distance, decimals + 1);
        decimal roundedDecimal = Math.Round(decimal.Parse(rounded.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture), decimals, MidpointRounding.ToEven);
        return roundedDecimal.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shoelace formula taken relative to the first vertex, which keeps the terms small when
    /// coordinates are large. The absolute value makes the vertex order irrelevant. For the square
    /// (0,0),(10,0),(10,10),(0,10), the terms 0+100+100+0 halve to 100. Fewer than three vertices
    /// give 0.
    /// </summary>
    private static double ComputeArea(GalriNor.App.CAD.Entities.ScPolyline lotPolyline)
    {
        IReadOnlyList<GalriNor.App.CAD.Entities.ScPoint> vertices = lotPolyline.Vertices;
        if (vertices.Count < 3)
        {
            return 0.0;
        }

        double originX = vertices[0].PreciseX;
        double originY = vertices[0].PreciseY;
        double doubleArea = 0.0;
        for (int i = 0; i < vertices.Count; i++)
        {
            ScPoint current = vertices[i];
            ScPoint next = vertices[(i + 1) % vertices.Count];
            doubleArea += (current.PreciseX - originX) * (next.PreciseY - originY) - (next.PreciseX - originX) * (current.PreciseY - originY);
        }

        return Math.Abs(doubleArea) / 2.0;
    }

    /// <summary>
    /// Uses FilePath, falling back to BridgeSourceFilePath. Returns null when neither is set or the
    /// path has no directory part, and callers then skip file reads, writes and deletes. The file
    /// name comes from bpk(), the same value WriteBoundaryInfo records under CXW().
    /// </summary>
    private static string GetSidecarPath(GalriNor.App.CAD.Services.CadOpenDocument document)
    {
        string drawingPath = (!string.IsNullOrWhiteSpace(document.FilePath)) ? document.FilePath : document.BridgeSourceFilePath;
        if (string.IsNullOrWhiteSpace(drawingPath))
        {
            return null;
        }

        string directoryName = Path.GetDirectoryName(drawingPath);
        if (!string.IsNullOrWhiteSpace(directoryName))
        {
            return Path.Combine(directoryName, StringTable.bpk());
        }

        return null;
    }

    /// <summary>
    /// Quadrant bearing parts from ToBearing, kept as strings exactly as they are copied into
    /// LineRecord.
    /// </summary>
    private sealed record Bearing(string Ns, string Degrees, string Minutes, string Ew);

    /// <summary>
    /// Property names here define the JSON file layout, and case-insensitive binding also lets
    /// ConvertRecords read NOD dictionaries into this type.
    /// </summary>
    private sealed class BoundaryTechDescRecord
    {
        public string LotNumber { get; set; } = string.Empty;

        public double Area { get; set; }

        public List<LineRecord> Lines { get; set; } = new List<LineRecord>();
    }

    /// <summary>
    /// Bearing parts and distance are strings as shown to the user, while the end coordinates are
    /// doubles rounded to the distance decimals.
    /// </summary>
    private sealed class LineRecord
    {
        public string From { get; set; } = string.Empty;

        public string To { get; set; } = string.Empty;

        public string NS { get; set; } = string.Empty;

        public string Degrees { get; set; } = string.Empty;

        public string Minutes { get; set; } = string.Empty;

        public string EW { get; set; } = string.Empty;

        public string Distance { get; set; } = string.Empty;

        public double FromY { get; set; }

        public double FromX { get; set; }

        public double ToY { get; set; }

        public double ToX { get; set; }

        /// <summary>
        /// Starts as bHP(), the same value the label lookups return when no adjoining line is
        /// found.
        /// </summary>
        public string Adjoining { get; set; } = StringTable.bHP();
    }
}
