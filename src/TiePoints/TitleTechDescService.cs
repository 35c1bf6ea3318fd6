/*
 * Builds, edits and saves per-lot title technical description records for a CAD document: each
 * record holds an owner, an OCT number, a date, an area and a list of traverse lines. Lots are
 * closed polylines on a named layer whose extended data gives the lot number. Records are read
 * from a JSON file in the drawing's directory, or from a copy embedded in the document's sidecar
 * data when that file yields nothing. Loading picks a lot and returns its stored record, or
 * generates one from the polyline, turning each segment into a quadrant bearing, a formatted
 * distance and an adjoining label. Saving validates the submitted lines, upserts the record,
 * writes both stores and marks the drawing dirty.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GalriNor.App.CAD.Services;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models.Survey;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using static System.FormattableString;
using A = Localization.StringTable;


namespace TiePoints;

/// <summary>
/// Holds no instance state; everything read or written lives in the CadOpenDocument passed to each
/// call, so one instance can serve any number of documents.
/// </summary>
public sealed class TitleTechDescService
{
#pragma warning disable CS0169, CA1512
#pragma warning disable CA1810
    private const string NodSidecarStorageKey = "TitleTechDescriptions";
    private const string NodTitleSidecarKey = "TitleTechDesc";
    private const string SidecarFileName = "titletechdesc.json";
    private const string TitlePolylineLayerName = "MotherLot";
    private const string LineLayerName = "tempLine";
    /// <summary>
    /// Largest perpendicular distance, in drawing units, that either end of a polyline segment may
    /// lie from a layer line for LinesCoincide to treat the two as the same boundary.
    /// </summary>
    private const double VertexMatchTolerance = 0.05;

    /// <summary>
    /// Case-insensitive property matching lets stored JSON and embedded dictionaries deserialize
    /// whatever the casing of their keys; null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Chooses a lot, takes the record whose lot matches ignoring case, and otherwise generates one
    /// from that lot's polyline. The Find* lookups fill header fields only when there is no record
    /// at all; a stored record's blank fields come back blank. When no lot can be chosen, area is 0
    /// and lines are empty.
    /// </summary>
    public TitleTechDescLoadState LoadTitleTechDescriptions(CadOpenDocument document, string? preferredLotNumber = null)
    {
        // Precision adjustment runs before any polyline is read, so the lot lookup, area and
        // generated lines all see the drawing after that call.
        global::ParcelImport.ParcelPrecision.AdjustParcelPrecision(document.Engine, document.NodSidecarData, true, false);
        var polylines = FindClosedPolylinesByLot(document.Engine);
        var records = LoadRecords(document);
        var selectedLotNumber = DetermineInitialLotNumber(preferredLotNumber, records, polylines);
        var selectedRecord = records.FirstOrDefault(record => record.LotNumber.Equals(selectedLotNumber, StringComparison.OrdinalIgnoreCase));

        // A generated record is only returned here, never saved; it becomes persistent only
        // through SaveTitleTechDescRequest.
        if (selectedRecord is null && !string.IsNullOrWhiteSpace(selectedLotNumber))
        {
            selectedRecord = CreateRecordFromPolyline(
                document,
                selectedLotNumber,
                polylines.GetValueOrDefault(selectedLotNumber));
        }

        var availableLots = BuildAvailableLots(records, polylines);
        // The plural suffix is added only when the count is not 1: with 1 polyline the text has no
        // suffix, with 3 it does.
        var summary = polylines.Count == 0
            ? A.cCp()
            : string.Concat(A.bQb(), polylines.Count, A.CXP(), polylines.Count == 1 ? string.Empty : A.bTa(), A.aRH());

        return new TitleTechDescLoadState(
            availableLots,
            selectedLotNumber,
            selectedRecord?.Area ?? 0,
            selectedRecord?.OctNo ?? FindOctNo(document, polylines),
            selectedRecord?.Owner ?? FindOwner(document, selectedLotNumber, polylines.GetValueOrDefault(selectedLotNumber)),
            selectedRecord?.DateOct ?? FindDate(document),
            selectedRecord?.Lines.Select(FromRecord).ToList() ?? [],
            summary);
    }

    public TitleTechDescLoadState LoadForLot(CadOpenDocument document, string? preferredLotNumber)
    {
        return LoadTitleTechDescriptions(document, preferredLotNumber);
    }

    /// <summary>
    /// Uses LoadRecordResult rather than LoadRecords, so an unreadable sidecar file or an absence
    /// of records comes back as a failure message with its source instead of an empty list.
    /// </summary>
    public TitleTechDescAdjoiningLoadResult LoadAdjoiningLines(CadOpenDocument document, string lotNumber)
    {
        ArgumentNullException.ThrowIfNull(document, A.btr());
        var records = LoadRecordResult(document);
        if (!records.Success)
        {
            return TitleTechDescAdjoiningLoadResult.Failure(records.Message, records.Source);
        }

        var record = FindRecord(records.Records, lotNumber);
        // The placeholder for a blank lot is used only in messages; FindRecord still receives the
        // raw lotNumber and, with exactly one stored record, returns it anyway.
        var normalizedLot = string.IsNullOrWhiteSpace(lotNumber) ? A.cCQ() : lotNumber.Trim();
        if (record is null)
        {
            return TitleTechDescAdjoiningLoadResult.Failure(A.cCq() + normalizedLot + A.aRH(), records.Source);
        }

        // Only lines whose From and To both parse as integers are kept, so the generated tie line,
        // whose From is a non-numeric label, never appears among the adjoining boundaries.
        var adjoining = record.Lines
            .Where(IsAdjoiningLineRecord)
            .Select(line => new ParcelBoundary(
                (line.From ?? string.Empty).Trim(),
                (line.To ?? string.Empty).Trim(),
                (line.Adjoining ?? string.Empty).Trim()))
            .ToList();
        return adjoining.Count == 0
            ? TitleTechDescAdjoiningLoadResult.Failure(A.cCR() + normalizedLot + A.aRH(), records.Source)
            : new TitleTechDescAdjoiningLoadResult(
                true,
                A.bQb() + adjoining.Count + A.cCr(),
                adjoining,
                records.Source);
    }

    /// <summary>
    /// Lines with a blank From are dropped before validation, and NormalizeLine throws
    /// InvalidOperationException on the first invalid field, in which case nothing is persisted.
    /// Header fields take the request value, then the existing record's value, then a document
    /// lookup.
    /// </summary>
    public string SaveTitleTechDescRequest(CadOpenDocument document, TitleTechDescRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.SelectedLotNumber))
        {
            throw new InvalidOperationException(A.CXq());
        }

        global::ParcelImport.ParcelPrecision.AdjustParcelPrecision(document.Engine, document.NodSidecarData, true, false);
        var polylines = FindClosedPolylinesByLot(document.Engine);
        var records = LoadRecords(document);
        var selectedLotNumber = request.SelectedLotNumber.Trim();
        var existingRecord = records.FirstOrDefault(record => record.LotNumber.Equals(selectedLotNumber, StringComparison.OrdinalIgnoreCase));
        var lines = request.Lines
            .Where(line => !string.IsNullOrWhiteSpace(line.From))
            .Select(line => NormalizeLine(line, GetDistanceDecimalPlaces(document.NodSidecarData)))
            .ToList();
        // With every submitted From blank and a polyline for the lot, the lines are regenerated
        // from geometry; without a polyline the record is saved with no lines.
        if (lines.Count == 0 && polylines.TryGetValue(selectedLotNumber, out var polyline))
        {
            lines = CreateLinesFromPolyline(document, polyline);
        }

        var resolvedArea = request.Area;
        if (polylines.TryGetValue(selectedLotNumber, out var selectedPolyline))
        {
            // When the lot has a polyline its computed area replaces the requested one, rounded to
            // whole units with banker's rounding: 12.5 gives 12, 13.5 gives 14.
            resolvedArea = Math.Round(CalculateArea(selectedPolyline), 0, MidpointRounding.ToEven);
        }

        var record = new TitleTechDescRecord
        {
            LotNumber = selectedLotNumber,
            Owner = Preferred(request.Owner, existingRecord?.Owner, FindOwner(document, selectedLotNumber, selectedPolyline)),
            OctNo = Preferred(request.OctNo, existingRecord?.OctNo, FindOctNo(document, polylines)),
            DateOct = Preferred(request.DateOct, existingRecord?.DateOct, FindDate(document)),
            Area = Math.Round(resolvedArea, 0, MidpointRounding.ToEven),
            Lines = lines,
        };

        // The record is merged into the full list before writing, so other lots' records survive;
        // the count passed to SaveMetadata is the total after the upsert.
        UpsertRecord(records, record);
        PersistRecords(document, records);
        SaveMetadata(document, selectedLotNumber, records.Count);
        document.Engine.MarkDirty();

        return A.cCS();
    }

    /// <summary>
    /// Delegates entirely to BoundaryTechDescService.SyncBoundaries and prefixes its result; title
    /// records are neither read nor written.
    /// </summary>
    public string BuildSummary(CadOpenDocument document)
    {
        var boundaryService = new BoundaryTechDescService();
        var result = boundaryService.SyncBoundaries(document);
        return A.cCs() + result;
    }

    /// <summary>
    /// Removes both the embedded records entry and the metadata set written by SaveMetadata, then
    /// deletes the sidecar file when a path resolves and the file exists.
    /// </summary>
    public string ClearTitleData(CadOpenDocument document)
    {
        document.NodSidecarData.SeltaNoData.Remove(A.bpY());
        document.NodSidecarData.SeltaNoData.Remove(A.CwI());

        var sidecarPath = ResolveStorageFilePath(document);
        if (!string.IsNullOrWhiteSpace(sidecarPath) && System.IO.File.Exists(sidecarPath))
        {
            System.IO.File.Delete(sidecarPath);
        }

        document.Engine.MarkDirty();

        return A.cCT();
    }


    /// <summary>
    /// FindOctNo needs the full lot map, so the drawing is scanned again here. A null polyline
    /// yields area 0 and no lines.
    /// </summary>
    private static TitleTechDescRecord CreateRecordFromPolyline(
        CadOpenDocument document,
        string lotNumber,
        ScPolyline? polyline)
    {
        return new TitleTechDescRecord
        {
            LotNumber = lotNumber,
            Owner = FindOwner(document, lotNumber, polyline),
            OctNo = FindOctNo(document, FindClosedPolylinesByLot(document.Engine)),
            DateOct = FindDate(document),
            Area = polyline is null ? 0d : Math.Round(CalculateArea(polyline), 0, MidpointRounding.ToEven),
            Lines = polyline is null ? [] : CreateLinesFromPolyline(document, polyline),
        };
    }

    /// <summary>
    /// Emits a tie line first, then one line per polyline segment numbered from 1. The tie line
    /// runs from a point built from two survey values, with the east-west value as X, to the first
    /// vertex; a missing or unparsable survey value reads as 0.
    /// </summary>
    private static List<TitleLineRecord> CreateLinesFromPolyline(CadOpenDocument document, ScPolyline polyline)
    {
        var lines = new List<TitleLineRecord>();
        if (polyline.Vertices.Count == 0)
        {
            return lines;
        }

        var fieldBook = global::Subdivision.SurveyInfoSidecar.ReadSurveyDictionary(document.NodSidecarData);
        var survey = ReadDouble(fieldBook, A.BrT(), A.buN());
        var eastWest = ReadDouble(fieldBook, A.Brt(), A.bun());
        var decimalPlaces = GetDistanceDecimalPlaces(document.NodSidecarData);
        var firstVertex = polyline.Vertices[0];
        AppendGeneratedLine(
            lines,
            A.bou(),
            1.ToString(CultureInfo.InvariantCulture),
            eastWest,
            survey,
            firstVertex.PreciseX,
            firstVertex.PreciseY,
            decimalPlaces,
            document.NodSidecarData,
            A.bPF());

        // A segment that cannot be read is skipped, but labels still come from the index, so later
        // lines keep numbers that match their vertex positions.
        for (var index = 0; index < polyline.SegmentCount; index++)
        {
            if (!polyline.TryGetSegment(index, out var start, out var end))
            {
                continue;
            }

            // The last segment closes back to the first vertex, so its To label is vertex 1
            // instead of a vertex number past the end. For example, with 4 vertices, segment index
            // 3 gives To = "1", not "5".
            var to = index + 2 > polyline.Vertices.Count
                ? 1.ToString(CultureInfo.InvariantCulture)
                : (index + 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
            AppendGeneratedLine(
                lines,
                (index + 1).ToString(CultureInfo.InvariantCulture),
                to,
                start.PreciseX,
                start.PreciseY,
                end.PreciseX,
                end.PreciseY,
                decimalPlaces,
                document.NodSidecarData,
                FindLineTitleTechAdjoining(document.Engine, start, end, polyline));
        }

        return lines;
    }

    /// <summary>
    /// Computes the distance and the azimuth between the two points, converts the azimuth to
    /// quadrant fields and appends one line that keeps the raw coordinates beside the formatted
    /// values.
    /// </summary>
    private static void AppendGeneratedLine(
        List<TitleLineRecord> lines,
        string from,
        string to,
        double startX,
        double startY,
        double endX,
        double endY,
        int decimalPlaces,
        CadNodSidecarData fieldBook,
        string adjoining)
    {
        var deltaX = endX - startX;
        var deltaY = endY - startY;
        var distance = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
        // Passing the X difference first to Atan2 measures the angle clockwise from the +Y axis:
        // dx 10, dy 10 gives 45, while dx -10, dy 0 gives -90, which becomes 270.
        var bearing = Math.Atan2(deltaX, deltaY) * (180d / Math.PI);
        if (bearing < 0)
        {
            bearing += 360d;
        }

        var traverse = CalculateTraverseFields(bearing, fieldBook);
        lines.Add(new TitleLineRecord
        {
            From = from,
            To = to,
            NS = traverse.Ns,
            Degrees = traverse.Degrees,
            Minutes = traverse.Minutes,
            EW = traverse.Ew,
            Distance = FormatDistance(distance, decimalPlaces),
            FromY = startY,
            FromX = startX,
            ToY = endY,
            ToX = endX,
            Adjoining = TitleCase(adjoining),
        });
    }

    /// <summary>
    /// Searches lines on one layer for one lying on the segment. A line whose second extended-data
    /// field names a different lot from the polyline's first field is skipped, but a blank on
    /// either side matches anything. The first coinciding line with a value other than the default
    /// label wins; otherwise the default label is returned.
    /// </summary>
    private static string FindLineTitleTechAdjoining(
        global::CadImport.CadDrawing engine,
        ScPoint pointOne,
        ScPoint pointTwo,
        ScPolyline polyline)
    {
        var polylineAdjoining = ReadLineAdjoiningData(polyline, field: 1);
        foreach (var line in engine.Entities.OfType<ScLine>().Where(entity => entity.LayerName.Equals(A.bvy(), StringComparison.OrdinalIgnoreCase)))
        {
            var lineAdjoining = ReadLineAdjoiningData(line, field: 2);
            if (!string.IsNullOrWhiteSpace(polylineAdjoining) && !string.IsNullOrWhiteSpace(lineAdjoining) &&
                !lineAdjoining.Equals(polylineAdjoining, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!LinesCoincide(pointOne, pointTwo, line.Start, line.End, VertexMatchTolerance))
            {
                continue;
            }

            var value = ReadLineAdjoiningData(line, field: 1);
            if (!string.IsNullOrWhiteSpace(value) && !value.Equals(A.bHP(), StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return A.bHP();
    }

    /// <summary>
    /// Keys are the trimmed first extended-data field, compared ignoring case; polylines that are
    /// open, on another layer or have no lot are ignored. When two polylines name the same lot, the
    /// later one in entity order replaces the earlier.
    /// </summary>
    private static Dictionary<string, ScPolyline> FindClosedPolylinesByLot(global::CadImport.CadDrawing engine)
    {
        var result = new Dictionary<string, ScPolyline>(StringComparer.OrdinalIgnoreCase);
        foreach (var polyline in engine.Entities.OfType<ScPolyline>())
        {
            if (!polyline.IsClosed || !polyline.LayerName.Equals(A.jG(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var lot = ReadLineAdjoiningData(polyline, field: 1);
            if (!string.IsNullOrWhiteSpace(lot))
            {
                result[lot.Trim()] = polyline;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the field-th non-blank string item (extended-data code 1000), counted from 1; a
    /// field of 1 or less gives the first. Blank items are not counted, so with items "A", "", "B",
    /// field 2 returns "B". An entity registered to another application yields an empty string.
    /// </summary>
    private static string ReadLineAdjoiningData(ScEntity entity, int field)
    {
        if (!entity.XData.ApplicationName.Equals(A.bLc(), StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var fieldInArray = field - 1;
        var value = entity.XData.Items
            .Where(item => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Skip(Math.Max(fieldInArray, 0))
            .FirstOrDefault()
            ?.StringValue;
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// The file wins whenever it yields at least one record; read and parse errors are swallowed,
    /// and the embedded copy is used only when the file gives zero records.
    /// </summary>
    private static List<TitleTechDescRecord> LoadRecords(CadOpenDocument document)
    {
        var records = new List<TitleTechDescRecord>();
        var sidecarPath = ResolveStorageFilePath(document);
        if (!string.IsNullOrWhiteSpace(sidecarPath) && System.IO.File.Exists(sidecarPath))
        {
            try
            {
                var json = System.IO.File.ReadAllText(sidecarPath);
                records.AddRange(JsonSerializer.Deserialize<List<TitleTechDescRecord>>(json, SerializerOptions) ?? []);
            }
            catch
            {
                // Fall through to embedded data.
            }
        }

        if (records.Count == 0 && document.NodSidecarData.SeltaNoData.TryGetValue(A.bpY(), out var storedRecords))
        {
            records.AddRange(ConvertStoredRecords(storedRecords));
        }

        return records;
    }

    /// <summary>
    /// Unlike LoadRecords, a file that exists but fails to read or parse is reported as an error
    /// and the embedded copy is not tried; a file holding an empty list counts as success with no
    /// records.
    /// </summary>
    private static TitleRecordLoadResult LoadRecordResult(CadOpenDocument document)
    {
        var sidecarPath = ResolveStorageFilePath(document);
        if (!string.IsNullOrWhiteSpace(sidecarPath) && System.IO.File.Exists(sidecarPath))
        {
            try
            {
                var json = System.IO.File.ReadAllText(sidecarPath);
                var records = JsonSerializer.Deserialize<List<TitleTechDescRecord>>(json, SerializerOptions) ?? [];
                return TitleRecordLoadResult.FromRecords(records, sidecarPath);
            }
            catch (Exception exception)
            {
                return TitleRecordLoadResult.FromError(A.Cwg() + exception.Message, sidecarPath);
            }
        }

        if (document.NodSidecarData.SeltaNoData.TryGetValue(A.bpY(), out var stored))
        {
            var embedded = ConvertStoredRecords(stored);
            if (embedded.Count > 0)
            {
                return TitleRecordLoadResult.FromRecords(embedded, A.CwH());
            }
        }

        return TitleRecordLoadResult.FromError(A.Cwh(), string.Empty);
    }

    /// <summary>
    /// Lot numbers are compared after Normalize and ignoring case. When nothing matches and exactly
    /// one record exists, that record is returned whatever its lot number.
    /// </summary>
    private static TitleTechDescRecord? FindRecord(IReadOnlyList<TitleTechDescRecord> records, string? lotNumber)
    {
        if (records.Count == 0)
        {
            return null;
        }

        var normalized = Normalize(lotNumber);
        var matched = records.FirstOrDefault(record => string.Equals(Normalize(record.LotNumber), normalized, StringComparison.OrdinalIgnoreCase));
        if (matched is null && records.Count == 1)
        {
            matched = records[0];
        }

        return matched;
    }


    private static string Normalize(string? value)
    {
        return (value ?? string.Empty).Replace(A.bDQ(), string.Empty, StringComparison.Ordinal).Trim();
    }

    private static bool IsAdjoiningLineRecord(TitleLineRecord line)
    {
        return line is not null
            && int.TryParse((line.From ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            && int.TryParse((line.To ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// The embedded value may be the dictionary list written by PersistRecords or any other object;
    /// it is round-tripped through JSON into records, properties being matched by name ignoring
    /// case, and any failure gives an empty list.
    /// </summary>
    private static List<TitleTechDescRecord> ConvertStoredRecords(object? value)
    {
        try
        {
            var node = JsonSerializer.SerializeToNode(value, SerializerOptions);
            return node is null
                ? []
                : JsonSerializer.Deserialize<List<TitleTechDescRecord>>(
                      node.ToJsonString(),
                      SerializerOptions)
                  ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The embedded copy is written before the file, so it is already updated if the file write
    /// throws; file I/O exceptions are not caught and reach the caller.
    /// </summary>
    private static void PersistRecords(CadOpenDocument document, IReadOnlyList<TitleTechDescRecord> records)
    {
        document.NodSidecarData.ApplicationName = A.ZU();
        document.NodSidecarData.SeltaNoData[A.bpY()] = records.Select(ToStoragePayload).ToList();

        var path = ResolveStorageFilePath(document);
        if (!string.IsNullOrWhiteSpace(path))
        {
            // The path was built by combining a non-empty directory with a file name, so
            // GetDirectoryName returns a value here.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, JsonSerializer.Serialize(records, SerializerOptions));
        }
    }

    /// <summary>
    /// Stores the record as a plain dictionary inside the sidecar data, with the lines nested as a
    /// list of dictionaries from ToLineStoragePayload.
    /// </summary>
    private static Dictionary<string, object> ToStoragePayload(TitleTechDescRecord record)
    {
        return new Dictionary<string, object>
        {
            [A.cS()] = record.LotNumber,
            [A.bAY()] = record.Owner,
            [A.Brp()] = record.OctNo,
            [A.BfI()] = record.DateOct,
            [A.hT()] = record.Area,
            [A.@do()] = record.Lines.Select(ToLineStoragePayload).ToList(),
        };
    }

    private static Dictionary<string, object> ToLineStoragePayload(TitleLineRecord line)
    {
        return new Dictionary<string, object>
        {
            [A.bu()] = line.From,
            [A.bv()] = line.To,
            [A.IA()] = line.NS,
            [A.Bfp()] = line.Degrees,
            [A.BfQ()] = line.Minutes,
            [A.Ib()] = line.EW,
            [A.IC()] = line.Distance,
            [A.Ert()] = line.FromY,
            [A.ErU()] = line.FromX,
            [A.Eru()] = line.ToY,
            [A.ErV()] = line.ToX,
            [A.BfR()] = line.Adjoining,
        };
    }

    /// <summary>
    /// Overwrites the metadata set with the selected lot, the total record count and a UTC
    /// timestamp formatted with the invariant culture.
    /// </summary>
    private static void SaveMetadata(CadOpenDocument document, string lotNumber, int recordCount)
    {
        global::Subdivision.SidecarStore.StoreValueSet(
            document.NodSidecarData,
            A.CwI(),
            new Dictionary<string, string>
            {
                [A.lE()] = A.CwI(),
                [A.bWe()] = A.CwI(),
                [A.bWF()] = A.cCt(),
                [A.bR()] = lotNumber,
                [A.CwF()] = recordCount.ToString(CultureInfo.InvariantCulture),
                [A.CwD()] = A.bpL(),
                [A.boR()] = A.cCU(),
                [A.bSH()] = A.cCu(),
                [A.bor()] = DateTimeOffset.UtcNow.ToString(CultureInfo.InvariantCulture),
            },
            true);
    }

    /// <summary>
    /// A preferred lot wins even if no record or polyline carries it; otherwise the first record
    /// with a lot, then the first key in the polyline map, then an empty string.
    /// </summary>
    private static string DetermineInitialLotNumber(
        string? preferredLotNumber,
        IReadOnlyList<TitleTechDescRecord> records,
        IReadOnlyDictionary<string, ScPolyline> polylines)
    {
        if (!string.IsNullOrWhiteSpace(preferredLotNumber))
        {
            return preferredLotNumber.Trim();
        }

        return records.FirstOrDefault(record => !string.IsNullOrWhiteSpace(record.LotNumber))?.LotNumber
            ?? polylines.Keys.FirstOrDefault()
            ?? string.Empty;
    }

    /// <summary>
    /// Record lots come before polyline lots, and Distinct keeps the first spelling: a record "lot
    /// 5" and a polyline "LOT 5" give one entry, "lot 5".
    /// </summary>
    private static IReadOnlyList<string> BuildAvailableLots(
        IReadOnlyList<TitleTechDescRecord> records,
        IReadOnlyDictionary<string, ScPolyline> polylines)
    {
        return records.Select(record => record.LotNumber)
            .Concat(polylines.Keys)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }


    /// <summary>
    /// Replaces the first record whose lot matches ignoring case, keeping its position in the list,
    /// or appends when none matches.
    /// </summary>
    private static void UpsertRecord(List<TitleTechDescRecord> records, TitleTechDescRecord record)
    {
        var index = records.FindIndex(existing => existing.LotNumber.Equals(record.LotNumber, StringComparison.OrdinalIgnoreCase));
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
    /// Checks in order that From is the start label or an integer, To an integer, NS and EW one of
    /// their two labels, degrees 0 to 90, minutes 0 to 59, and distance a number; any failure
    /// throws. Coordinates pass through unchecked, and a blank Adjoining becomes the default label.
    /// </summary>
    private static TitleLineRecord NormalizeLine(TitleTechDescLineRequest line, int decimalPlaces)
    {
        var from = (line.From ?? string.Empty).Trim().ToUpperInvariant();
        var to = (line.To ?? string.Empty).Trim();
        var ns = (line.Ns ?? string.Empty).Trim().ToUpperInvariant();
        var ew = (line.Ew ?? string.Empty).Trim().ToUpperInvariant();

        if (from != A.bou() && !int.TryParse(from, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            throw new InvalidOperationException(A.CXx());
        }

        if (!int.TryParse(to, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            throw new InvalidOperationException(A.CXY());
        }

        if (ns != A.aHG() && ns != A.BBT())
        {
            throw new InvalidOperationException(A.CXy());
        }

        // Integer parsing rejects fractional input, so "45.5" degrees throws instead of
        // truncating.
        if (!int.TryParse(line.Degrees, NumberStyles.Integer, CultureInfo.InvariantCulture, out var degrees) || degrees is < 0 or > 90)
        {
            throw new InvalidOperationException(A.CXZ());
        }

        if (!int.TryParse(line.Minutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) || minutes is < 0 or > 59)
        {
            throw new InvalidOperationException(A.CXz());
        }

        if (ew != A.aHg() && ew != A.BBp())
        {
            throw new InvalidOperationException(A.CxA());
        }

        // The invariant culture is tried first without group separators, then the current culture,
        // then the invariant culture with group separators. Under a culture that uses a decimal
        // comma, "1,234" reads as 1.234, not 1234.
        if (!double.TryParse(line.Distance, NumberStyles.Float, CultureInfo.InvariantCulture, out var distance)
            && !double.TryParse(line.Distance, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out distance)
            && !double.TryParse(line.Distance, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out distance))
        {
            throw new InvalidOperationException(A.Cxa());
        }

        // Degrees and minutes are rewritten from the parsed integers, so an entry of "05" is
        // stored as "5".
        return new TitleLineRecord
        {
            From = from,
            To = to,
            NS = ns,
            Degrees = degrees.ToString(CultureInfo.InvariantCulture),
            Minutes = minutes.ToString(CultureInfo.InvariantCulture),
            EW = ew,
            Distance = FormatDistance(distance, decimalPlaces),
            FromY = line.FromY,
            FromX = line.FromX,
            ToY = line.ToY,
            ToX = line.ToX,
            Adjoining = TitleCase(string.IsNullOrWhiteSpace(line.Adjoining) ? A.bHP() : line.Adjoining.Trim()),
        };
    }

    private static TitleTechDescLineRequest FromRecord(TitleLineRecord line)
    {
        return new TitleTechDescLineRequest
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
            Adjoining = line.Adjoining,
        };
    }

    /// <summary>
    /// Returns the first non-blank of value and existing, trimmed, else fallback untrimmed: (" ", "
    /// A1 ", "B") gives "A1".
    /// </summary>
    private static string Preferred(string? value, string? existing, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        if (!string.IsNullOrWhiteSpace(existing))
        {
            return existing.Trim();
        }

        return fallback;
    }

    /// <summary>
    /// Returns an empty string unless exactly one lot polyline exists, then reads the first survey
    /// key, falling back to a second.
    /// </summary>
    private static string FindOctNo(CadOpenDocument document, IReadOnlyDictionary<string, ScPolyline> polylines)
    {
        if (polylines.Count != 1)
        {
            return string.Empty;
        }

        var fieldBook = global::Subdivision.SurveyInfoSidecar.ReadSurveyDictionary(document.NodSidecarData);
        return Preferred(ReadString(fieldBook, A.Brp()), existing: null, ReadString(fieldBook, A.BXS()));
    }

    /// <summary>
    /// Tries the polyline's second extended-data field, then two survey keys in order, and falls
    /// back to the lot number itself so the owner is never blank for a non-blank lot.
    /// </summary>
    private static string FindOwner(CadOpenDocument document, string lotNumber, ScPolyline? polyline)
    {
        var polylineOwner = polyline is null ? string.Empty : ReadLineAdjoiningData(polyline, field: 2);
        if (!string.IsNullOrWhiteSpace(polylineOwner))
        {
            return polylineOwner;
        }

        var fieldBook = global::Subdivision.SurveyInfoSidecar.ReadSurveyDictionary(document.NodSidecarData);
        var candidate = Preferred(ReadString(fieldBook, A.bTC()), existing: null, ReadString(fieldBook, A.BfJ()));
        return !string.IsNullOrWhiteSpace(candidate) ? candidate : lotNumber;
    }

    private static string FindDate(CadOpenDocument document)
        => ReadString(global::Subdivision.SurveyInfoSidecar.ReadSurveyDictionary(document.NodSidecarData), A.BfI());

    private static string ReadString(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) ? value.Trim() : string.Empty;

    /// <summary>
    /// Reduces an azimuth to a quadrant bearing. For example 135.5 takes the second branch, angle
    /// 44.5, giving 44 degrees 30 minutes. Exactly 90 falls in the second branch with angle 90, and
    /// exactly 270 in the fourth with angle 90.
    /// </summary>
    private static Bearing CalculateTraverseFields(double bearingDegrees, CadNodSidecarData document)
    {
        var normalized = ((bearingDegrees % 360d) + 360d) % 360d;
        string ns;
        string ew;
        double angle;

        if (normalized < 90d)
        {
            ns = A.aHG();
            ew = A.aHg();
            angle = normalized;
        }
        else if (normalized <= 180d)
        {
            ns = A.BBT();
            ew = A.aHg();
            angle = 180d - normalized;
        }
        else if (normalized < 270d)
        {
            ns = A.BBT();
            ew = A.BBp();
            angle = normalized - 180d;
        }
        else
        {
            ns = A.aHG();
            ew = A.BBp();
            angle = 360d - normalized;
        }

        var degrees = (int)Math.Floor(angle);
        var minutes = (int)Math.Round((angle - degrees) * 60d, MidpointRounding.AwayFromZero);
        // Rounding can reach 60 minutes: 89.999 gives 89 degrees and 59.94 minutes, rounded to 60,
        // which carries to 90 degrees 0 minutes.
        if (minutes >= 60)
        {
            minutes = 0;
            degrees++;
        }

        return new Bearing(ns, degrees.ToString(CultureInfo.InvariantCulture), minutes.ToString(CultureInfo.InvariantCulture), ew);
    }

    /// <summary>
    /// Defaults to 2 when the setting is missing or not an integer and clamps the rest to 0 through
    /// 8: "12" gives 8, "-1" gives 0.
    /// </summary>
    private static int GetDistanceDecimalPlaces(CadNodSidecarData document)
    {
        var page = global::Subdivision.SidecarStore.CollectStringValues(document, A.pl());
        if (!page.TryGetValue(A.BNZ(), out var raw) ||
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return 2;
        }

        return Math.Clamp(parsed, 0, 8);
    }

    /// <summary>
    /// Keys are tried in order; a present but unparsable value moves on to the next key, and 0 is
    /// returned when none parses.
    /// </summary>
    private static double ReadDouble(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!values.TryGetValue(key, out var value))
            {
                continue;
            }

            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var current) ||
                double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out current) ||
                double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out current))
            {
                return current;
            }
        }

        return 0d;
    }

    /// <summary>
    /// Rounds twice: first as a double to one extra place, then as a decimal to the target with
    /// banker's rounding. With 2 places, 12.3449 becomes 12.345, then 12.34; 12.3351 becomes
    /// 12.335, then 12.34. Formatting uses the invariant culture, so the decimal separator is a
    /// point.
    /// </summary>
    private static string FormatDistance(double value, int decimalPlaces)
    {
        var preciseRounded = Math.Round(value, decimalPlaces + 1);
        var rounded = Math.Round(decimal.Parse(preciseRounded.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture), decimalPlaces, MidpointRounding.ToEven);
        return rounded.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shoelace formula with every vertex shifted by the first, which keeps the products small for
    /// large survey coordinates; the index wraps to close the ring, and the absolute value makes
    /// orientation irrelevant. A 10 by 10 square gives 100. Fewer than three vertices give 0.
    /// </summary>
    private static double CalculateArea(ScPolyline polyline)
    {
        var points = polyline.Vertices;
        if (points.Count < 3)
        {
            return 0;
        }

        var originX = points[0].PreciseX;
        var originY = points[0].PreciseY;
        var area = 0d;
        for (var index = 0; index < points.Count; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            area += ((current.PreciseX - originX) * (next.PreciseY - originY)) - ((next.PreciseX - originX) * (current.PreciseY - originY));
        }

        return Math.Abs(area) / 2d;
    }

    /// <summary>
    /// Segments coincide when both are at least 0.001 long, are parallel or antiparallel within an
    /// absolute direction cosine of 0.9 (about 26 degrees), both ends of the first lie within
    /// tolerance of the line through the second, and they overlap by more than 0.1 along it.
    /// </summary>
    private static bool LinesCoincide(ScPoint a1, ScPoint a2, ScPoint b1, ScPoint b2, double tolerance)
    {
        var vectorAx = a2.PreciseX - a1.PreciseX;
        var vectorAy = a2.PreciseY - a1.PreciseY;
        var vectorBx = b2.PreciseX - b1.PreciseX;
        var vectorBy = b2.PreciseY - b1.PreciseY;
        var lengthA = Math.Sqrt(vectorAx * vectorAx + vectorAy * vectorAy);
        var lengthB = Math.Sqrt(vectorBx * vectorBx + vectorBy * vectorBy);
        if (lengthA < 0.001 || lengthB < 0.001)
        {
            return false;
        }

        if (Math.Abs(Math.Abs((vectorAx / lengthA * (vectorBx / lengthB)) + (vectorAy / lengthA * (vectorBy / lengthB))) - 1.0) > 0.1)
        {
            return false;
        }

        if (PerpendicularDistance(a1, b1, b2) > tolerance || PerpendicularDistance(a2, b1, b2) > tolerance)
        {
            return false;
        }

        return OverlapLength(a1, a2, b1, b2) > 0.1;
    }

    /// <summary>
    /// Distance to the infinite line through the two points, from the cross product divided by the
    /// line's length; a line shorter than 0.001 falls back to the distance from its start.
    /// </summary>
    private static double PerpendicularDistance(ScPoint point, ScPoint lineStart, ScPoint lineEnd)
    {
        var dx = lineEnd.PreciseX - lineStart.PreciseX;
        var dy = lineEnd.PreciseY - lineStart.PreciseY;
        var lineLength = Math.Sqrt(dx * dx + dy * dy);
        if (lineLength < 0.001)
        {
            return ScPoint.Distance(point, lineStart);
        }

        var px = point.PreciseX - lineStart.PreciseX;
        var py = point.PreciseY - lineStart.PreciseY;
        return Math.Abs(dx * py - dy * px) / lineLength;
    }

    /// <summary>
    /// Projects the first segment's ends onto the second's direction, orders them and clips to the
    /// second's extent: with the second spanning 0 to 10 and projections 8 and 15, the overlap is
    /// 10 minus 8, which is 2.
    /// </summary>
    private static double OverlapLength(ScPoint aStart, ScPoint aEnd, ScPoint bStart, ScPoint bEnd)
    {
        var vx = bEnd.PreciseX - bStart.PreciseX;
        var vy = bEnd.PreciseY - bStart.PreciseY;
        var length = Math.Sqrt(vx * vx + vy * vy);
        if (length < 0.001)
        {
            return 0;
        }

        var ux = vx / length;
        var uy = vy / length;
        var aProj1 = (aStart.PreciseX - bStart.PreciseX) * ux + (aStart.PreciseY - bStart.PreciseY) * uy;
        var aProj2 = (aEnd.PreciseX - bStart.PreciseX) * ux + (aEnd.PreciseY - bStart.PreciseY) * uy;
        if (aProj1 > aProj2)
        {
            (aProj1, aProj2) = (aProj2, aProj1);
        }

        return Math.Max(0, Math.Min(length, aProj2) - Math.Max(0, aProj1));
    }


    /// <summary>
    /// Text is lowercased first because ToTitleCase leaves all-caps words unchanged; "NORTH ROAD"
    /// becomes "North Road". Blank or null input is returned as it is.
    /// </summary>
    private static string TitleCase(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? value!
            : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower(CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Uses the document's file path, else its bridge source path, and places the sidecar file name
    /// in that directory; null when neither path is set or it has no directory, in which case only
    /// embedded data is read and written.
    /// </summary>
    private static string? ResolveStorageFilePath(CadOpenDocument document)
    {
        var path = !string.IsNullOrWhiteSpace(document.FilePath)
            ? document.FilePath
            : document.BridgeSourceFilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var directory = System.IO.Path.GetDirectoryName(path);
        return string.IsNullOrWhiteSpace(directory)
            ? null
            : System.IO.Path.Combine(directory, A.bpL());
    }

    private sealed record Bearing(string Ns, string Degrees, string Minutes, string Ew);

    /// <summary>
    /// A failure always carries an empty record list, so callers can read Records without a null
    /// check.
    /// </summary>
    private sealed record TitleRecordLoadResult(bool Success, string Message, List<TitleTechDescRecord> Records, string Source)
    {
        public static TitleRecordLoadResult FromRecords(List<TitleTechDescRecord> records, string source)
            => new(true, string.Empty, records, source);

        public static TitleRecordLoadResult FromError(string message, string source)
            => new(false, message, new List<TitleTechDescRecord>(), source);
    }

    /// <summary>
    /// Shape of each element in the sidecar JSON list; its property names are the JSON keys for
    /// both reading and writing.
    /// </summary>
    private sealed class TitleTechDescRecord
    {
        public string LotNumber { get; set; } = string.Empty;

        public string Owner { get; set; } = string.Empty;

        public string OctNo { get; set; } = string.Empty;

        public string DateOct { get; set; } = string.Empty;

        public double Area { get; set; }

        public List<TitleLineRecord> Lines { get; set; } = new List<TitleLineRecord>();
    }

    /// <summary>
    /// One traverse line; the four coordinates are raw drawing values kept beside the formatted
    /// bearing and distance.
    /// </summary>
    private sealed class TitleLineRecord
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
        /// Same default label that FindLineTitleTechAdjoining returns when no coinciding line gives
        /// a value.
        /// </summary>
        public string Adjoining { get; set; } = A.bHP();
    }
}
