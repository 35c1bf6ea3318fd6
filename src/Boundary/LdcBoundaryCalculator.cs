/*
 * Builds an LdcCorrectionResolver from lot boundary records stored as JSON in the project folder,
 * and from overlay files that link each recorded boundary line to the CAD polyline segments lying
 * on it. CalculateFromPolylines writes those overlay files. It matches each lot line against
 * overlay segments by endpoints, then by collinear overlap, then by bearing and length, and
 * balances small rounding gaps first. Calculate only reads the files such a run left behind. Both
 * then index corrections by lot, block and layer key variants and by a from–to vertex label,
 * letting a separate corrections file override. Most read failures become result messages, not
 * exceptions.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Alignment;
using App.LotAdjustment;
using CadImport;
using Collections;
using Localization;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Boundary;

/// <summary>
/// Carries no instance state: its only field is static and every helper is static, so the two
/// public methods depend only on their arguments, the settings and the files in the project folder.
/// </summary>
public sealed class LdcBoundaryCalculator
{
    /// <summary>
    /// Shared by every read and write here. Property names match without regard to case when
    /// reading, and null properties are left out when writing, so an overlay whose LotIdentifier is
    /// null has no such entry in the overlay file.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Largest gap, in distance units, that is treated as rounding noise. BuildLotOverlays snaps a
    /// matched segment length to the recorded line length within this gap, and
    /// BalanceOverlayDistances only redistributes a lot-versus-sum difference no larger than this.
    /// </summary>
    private const double DistanceAdjustmentTolerance = 0.05;

    /// <summary>
    /// Read-only path: builds the resolver from files already in the project folder and writes
    /// nothing. When enabled is false the resolver is created disabled and no file is opened.
    /// </summary>
    public LdcCorrectionResolver Calculate(string drawingPath, bool enabled)
    {
        // Folder and name are resolved before the enabled check because the disabled resolver
        // still records them.
        string projectFolder = ResolveProjectFolder(drawingPath);
        string projectName = ResolveProjectName(drawingPath);
        if (!enabled)
        {
            return LdcCorrectionResolver.CreateDisabled(projectFolder, projectName);
        }

        // Boundary records, overlay files and the corrections file all sit directly in the
        // resolved project folder, under names taken from StringTable.
        string boundaryPath = Path.Combine(projectFolder, StringTable.bpk());
        List<LdcBoundaryData> boundaries = LoadBoundaryData(boundaryPath);
        List<string> messages = new List<string>();
        List<LotSegment> existingOverlays;
        List<LotSegment> lotOverlays;
        List<string> overlayMessages;
        List<LotSegment> correctionSource;
        string correctionsPath;
        Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>> corrections;
        Dictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>> correctionCandidates;
        // The first message reports either how many lots survived LoadBoundaryData's filtering or
        // the path that produced none; a file that fails to parse is reported the same way as an
        // absent one.
        if (boundaries.Count > 0)
        {
            messages.Add(StringTable.CaY() + boundaries.Count + StringTable.Cay());
        }
        else
        {
            messages.Add(StringTable.CaZ() + boundaryPath + StringTable.aRH());
        }

        // These two loads put their outcome messages into the result; existingOverlays also serves
        // as the fallback source below.
        existingOverlays = LoadExistingOverlays(projectFolder, projectName, messages);
        // The lot overlay file feeds only BuildLotCorrections, which keys its entries by segment
        // label alone.
        lotOverlays = LoadOverlayFile(Path.Combine(projectFolder, StringTable.CAq()), messages);
        overlayMessages = new List<string>();
        // Loads the same two overlay files a second time into a separate message list that is not
        // returned, so the result carries each overlay message once.
        correctionSource = LoadExistingOverlays(projectFolder, projectName, overlayMessages);
        // Keeps a non-empty source: if this second read comes back empty, the list from the first
        // read is used instead.
        if (correctionSource.Count == 0)
        {
            correctionSource = existingOverlays;
        }

        correctionsPath = Path.Combine(projectFolder, StringTable.bPe());
        // correctionCandidates keeps every distinct correction per key and segment label, while
        // corrections keeps only the first one seen for each.
        corrections = BuildCorrections(correctionSource, out correctionCandidates);
        // Merging after the overlay-based build lets entries from the corrections file replace
        // overlay-derived ones that share a key and segment label.
        MergeCorrections(corrections, LoadBoundaryCorrections(correctionsPath, messages));
        // The corrections file is read twice: once above for keyed lot or block corrections, and
        // once here for position-based block corrections.
        return LdcCorrectionResolver.Create(projectFolder, projectName, boundaryPath, boundaries, corrections, correctionCandidates, BuildLotCorrections(lotOverlays), LoadBlockCorrections(correctionsPath, messages), messages);
    }

    /// <summary>
    /// Rebuilds the overlay files from the drawing's polylines, then builds the resolver the same
    /// way Calculate does. useExtendedLayers switches the layer overlay file to three extended
    /// layers and adds a separate primary overlay file and a lot export file. Writes are not
    /// wrapped in exception handling, so a failed write reaches the caller, whereas failed reads do
    /// not.
    /// </summary>
    public LdcCorrectionResolver CalculateFromPolylines(CadDrawing drawing, IReadOnlyList<ScPolyline> polylines, IReadOnlyDictionary<string, string> settings, string drawingPath, bool enabled, bool useExtendedLayers)
    {
        if (drawing == null) throw new ArgumentNullException(StringTable.bjZ());
        if (polylines == null) throw new ArgumentNullException(StringTable.Caz());
        string projectFolder = ResolveProjectFolder(drawingPath);
        string projectName = ResolveProjectName(drawingPath);
        // Precision is the number of decimal places used when rounding distances. It defaults to 2
        // when the setting is absent or not an integer, and is clamped to 0 through 10.
        int precision = ReadPrecision(settings, StringTable.BNZ(), 2);
        if (!enabled)
        {
            return LdcCorrectionResolver.CreateDisabled(projectFolder, projectName);
        }

        string boundaryPath = Path.Combine(projectFolder, StringTable.bpk());
        List<LdcBoundaryData> boundaries = LoadBoundaryData(boundaryPath);
        // Without boundary data nothing can be matched, so an empty resolver with a single message
        // is returned and no file is written, which leaves any earlier overlay files untouched.
        if (boundaries.Count == 0)
        {
            return LdcCorrectionResolver.Create(projectFolder, projectName, boundaryPath, boundaries, new Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, LdcCorrectedSegmentData>(StringComparer.OrdinalIgnoreCase), Array.Empty<CorrectedSegment>(), new SingleItemList<string>(StringTable.CBA()));
        }

        List<string> summary = new List<string>();
        string lotOverlayPath = Path.Combine(projectFolder, StringTable.CAq());
        // The lot overlay list is written unbalanced; BalanceOverlayDistances only runs on the
        // primary and layer overlay lists.
        List<LotSegment> lotOverlays = BuildLotOverlays(polylines, boundaries, precision);
        WriteJson(lotOverlayPath, lotOverlays);
        summary.Add(StringTable.CBa() + lotOverlays.Count + StringTable.CBB());

        List<string> adjustments = new List<string>();
        // When extended layers are off this list stays empty, so balancing it changes nothing and
        // the primary overlay file is not written.
        List<LotSegment> primaryOverlays = useExtendedLayers ? BuildLayerOverlays(polylines, boundaries, precision, new SingleItemList<string>(StringTable.jF())) : new List<LotSegment>();
        // Balancing changes OriginalDistance on the overlay objects in place, so it must run
        // before WriteJson for the written file to hold the adjusted values.
        adjustments.AddRange(BalanceOverlayDistances(primaryOverlays, precision));
        string primaryOverlayPath = Path.Combine(projectFolder, projectName + StringTable.CAQ());
        if (useExtendedLayers)
        {
            WriteJson(primaryOverlayPath, primaryOverlays);
        }

        string layerOverlayPath = Path.Combine(projectFolder, projectName + StringTable.bPg());
        // With extended layers, the layer overlay file is built from the three extended layers.
        // Without them it is built from the primary layer only, the same source the primary
        // overlay file would use.
        IReadOnlyCollection<string> overlayLayers = useExtendedLayers
            ? new ArrayReadOnlyList<string>(new[] { StringTable.jH(), StringTable.jI(), StringTable.jJ() })
            : new SingleItemList<string>(StringTable.jF());
        List<LotSegment> layerOverlays = BuildLayerOverlays(polylines, boundaries, precision, overlayLayers);
        adjustments.AddRange(BalanceOverlayDistances(layerOverlays, precision));
        WriteJson(layerOverlayPath, layerOverlays);
        summary.Add(StringTable.CBb() + Path.GetFileName(layerOverlayPath) + StringTable.CBC() + layerOverlays.Count + StringTable.CBB());

        // The export uses one text setting with a StringTable fallback and two numeric settings.
        // Each numeric setting is read by trying two keys in turn and falls back to 0.
        if (useExtendedLayers)
        {
            LotBoundaryExporter.WriteLotExportFile(polylines, boundaries, projectFolder, projectName, precision,
                ReadSetting(settings, StringTable.Bnb(), StringTable.bPM()),
                ReadDouble(settings, StringTable.BrT(), StringTable.buN()),
                ReadDouble(settings, StringTable.Brt(), StringTable.bun()));
            summary.Add(StringTable.CBc());
        }

        summary.Add(StringTable.CBD());

        // The adjustment report is only written when balancing changed at least one distance;
        // otherwise no report file is created or overwritten.
        if (adjustments.Count > 0)
        {
            WriteAdjustmentReport(Path.Combine(projectFolder, projectName + StringTable.CBd()), projectName, precision, adjustments);
        }

        List<string> overlayMessages = new List<string>();
        // Reads the overlay files back from disk, and they now hold the lists written above. The
        // primary overlay path is only written when useExtendedLayers is set, so otherwise
        // whatever file exists there, if any, is what gets read.
        List<LotSegment> correctionSource = LoadExistingOverlays(projectFolder, projectName, overlayMessages);
        if (correctionSource.Count == 0)
        {
            // Falls back to the in-memory layer overlays when neither file yields any usable
            // segment.
            correctionSource = layerOverlays;
        }

        string correctionsPath = Path.Combine(projectFolder, StringTable.bPe());
        Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>> corrections = BuildCorrections(
            correctionSource,
            out Dictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>> correctionCandidates);
        // Messages from this read are discarded; only LoadBlockCorrections below adds
        // corrections-file messages to the result.
        MergeCorrections(corrections, LoadBoundaryCorrections(correctionsPath, new List<string>()));

        // Message order in the result is the boundary path, then the run summary, then the overlay
        // read-back messages, then any block-correction message. LoadBlockCorrections appends that
        // last message while the Create arguments are evaluated, before Create runs.
        List<string> messages = new List<string> { StringTable.CBE() + boundaryPath + StringTable.aRH() };
        messages.AddRange(summary);
        messages.AddRange(overlayMessages);
        return LdcCorrectionResolver.Create(
            projectFolder,
            projectName,
            boundaryPath,
            boundaries,
            corrections,
            correctionCandidates,
            BuildLotCorrections(lotOverlays),
            LoadBlockCorrections(correctionsPath, messages),
            messages);
    }

    /// <summary>
    /// Returns only lots with a non-blank LotNumber and at least one usable line, keeping just the
    /// lines that have both endpoint labels and a distance text. An absent file, an unreadable file
    /// and invalid JSON all give an empty list with no message.
    /// </summary>
    private static List<LdcBoundaryData> LoadBoundaryData(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new List<LdcBoundaryData>();
            }

            using FileStream stream = File.OpenRead(path);
            // A JSON null document deserializes to null and is treated as an empty list.
            return (JsonSerializer.Deserialize<List<LdcBoundaryData>>(stream, SerializerOptions) ?? new List<LdcBoundaryData>())
                .Where((LdcBoundaryData data) => !string.IsNullOrWhiteSpace(data.LotNumber))
                .Select((LdcBoundaryData data) =>
                {
                    // Replaces Lines on the deserialized object itself, turning a missing list
                    // into an empty one before the usable-line filter runs.
                    data.Lines = (data.Lines ?? new List<BoundaryLine>())
                        .Where(IsUsableLine)
                        .ToList();
                    return data;
                })
                .Where((LdcBoundaryData data) => data.Lines.Count > 0)
                .ToList();
        }
        catch (IOException)
        {
            return new List<LdcBoundaryData>();
        }
        catch (JsonException)
        {
            return new List<LdcBoundaryData>();
        }
        catch (UnauthorizedAccessException)
        {
            return new List<LdcBoundaryData>();
        }
    }

    /// <summary>
    /// Concatenates the overlay segments from the primary overlay file and the layer overlay file,
    /// in that order, with both names built from the project name. Each file that contributes
    /// segments adds one message. A further message is added when no file contributes, or when the
    /// project folder is missing.
    /// </summary>
    private static List<LotSegment> LoadExistingOverlays(string projectFolder, string projectName, List<string> messages)
    {
        if (!Directory.Exists(projectFolder))
        {
            messages.Add(StringTable.CBe() + projectFolder);
            return new List<LotSegment>();
        }

        var candidatePaths = new List<string>
        {
            Path.Combine(projectFolder, projectName + StringTable.CAQ()),
            Path.Combine(projectFolder, projectName + StringTable.bPg())
        };

        List<LotSegment> overlays = new List<LotSegment>();
        foreach (string candidatePath in candidatePaths)
        {
            // LoadOverlayFile reports read errors for a file into messages, and that file then
            // counts as empty.
            List<LotSegment> loaded = LoadOverlayFile(candidatePath, messages);
            if (loaded.Count > 0)
            {
                messages.Add(StringTable.CBF() + Path.GetFileName(candidatePath) + StringTable.aRH());
                overlays.AddRange(loaded);
            }
        }

        if (overlays.Count == 0)
        {
            messages.Add(StringTable.CBf());
        }

        return overlays;
    }

    /// <summary>
    /// Reads one overlay file, keeping only lot segments that have at least one overlaying segment.
    /// A missing file is silently empty. An I/O, JSON or access failure adds a message naming the
    /// file and the exception text, and also yields an empty list.
    /// </summary>
    private static List<LotSegment> LoadOverlayFile(string path, List<string> messages)
    {
        try
        {
            if (!File.Exists(path))
            {
                return new List<LotSegment>();
            }

            using FileStream stream = File.OpenRead(path);
            return (JsonSerializer.Deserialize<List<LotSegment>>(stream, SerializerOptions) ?? new List<LotSegment>())
                .Where((LotSegment segment) => segment.OverlayingSegments.Count > 0)
                .ToList();
        }
        catch (IOException ioException)
        {
            messages.Add(StringTable.CBG() + Path.GetFileName(path) + StringTable.bIz() + ioException.Message);
        }
        catch (JsonException jsonException)
        {
            messages.Add(StringTable.CBg() + Path.GetFileName(path) + StringTable.bIz() + jsonException.Message);
        }
        catch (UnauthorizedAccessException accessException)
        {
            messages.Add(StringTable.CBH() + Path.GetFileName(path) + StringTable.bIz() + accessException.Message);
        }

        return new List<LotSegment>();
    }

    /// <summary>
    /// Builds one LotSegment for each usable boundary line of each lot polyline, listing the
    /// overlay-layer segments found on that line. Lot polylines with no boundary record are
    /// skipped. Unlike BuildLayerOverlays, a matched length within DistanceAdjustmentTolerance of
    /// the recorded length is replaced by the recorded length, and this list is never balanced
    /// afterwards.
    /// </summary>
    private static List<LotSegment> BuildLotOverlays(IReadOnlyList<ScPolyline> polylines, IReadOnlyList<LdcBoundaryData> boundaries, int precision)
    {
        List<LotSegment> result = new List<LotSegment>();
        // Lot outlines and overlay polylines come from two fixed layers, compared without regard
        // to case.
        List<ScPolyline> lotPolylines = polylines.Where((ScPolyline polyline) => IsOnLayer(polyline, StringTable.jG())).ToList();
        List<ScPolyline> overlayPolylines = polylines.Where((ScPolyline polyline) => IsOnLayer(polyline, StringTable.jq())).ToList();

        foreach (ScPolyline lotPolyline in lotPolylines)
        {
            // The lot number comes from the polyline's XData, or from a generated fallback when it
            // has none. It is matched to boundary records ignoring case, and only the first
            // matching record is used.
            string lotNumber = GetLotNumber(lotPolyline, lotPolyline.LayerName);

            LdcBoundaryData boundary = boundaries.FirstOrDefault((LdcBoundaryData data) => string.Equals(data.LotNumber, lotNumber, StringComparison.OrdinalIgnoreCase));
            if (boundary == null)
            {
                continue;
            }

            foreach (BoundaryLine line in boundary.Lines)
            {
                // A line produces no LotSegment at all when its labels are not 1-based vertex
                // numbers within this polyline, or when its distance text does not parse.
                if (!TryGetVertexIndices(line, lotPolyline.Vertices.Count, out int fromIndex, out int toIndex) || !TryParseDistance(line.Distance, out double recordedDistance))
                {
                    continue;
                }

                // The recorded distance is rounded to precision with round-half-to-even, e.g.
                // 12.345 at precision 2 gives 12.34.
                double lineDistance = ParseRoundedDistance(RoundDistanceText(recordedDistance, precision), recordedDistance, precision);
                // Coordinates stored on the line take precedence over the polyline vertices as the
                // line's endpoints.
                ResolveLineGeometry(line, lotPolyline, fromIndex, toIndex, out ScPoint startPoint, out ScPoint endPoint, out double bearing);
                List<OverlayingSegment> overlaying = new List<OverlayingSegment>();
                List<PolylineSegment> segments = new List<PolylineSegment>();
                // Every overlay polyline is split into segments and treated as closed: the last
                // vertex is joined back to the first, so a polyline with n vertices yields n
                // segments.
                foreach (ScPolyline overlayPolyline in overlayPolylines)
                {
                    for (int index = 0; index < overlayPolyline.Vertices.Count; index++)
                    {
                        ScPoint segmentStart = overlayPolyline.Vertices[index];
                        ScPoint segmentEnd = overlayPolyline.Vertices[(index + 1) % overlayPolyline.Vertices.Count];
                        segments.Add(new PolylineSegment(overlayPolyline, index, segmentStart, segmentEnd, ComputeBearing(segmentStart, segmentEnd), ScPoint.PreciseDistance(segmentStart, segmentEnd)));
                    }
                }

                // geometryOnly selects the tighter set of tolerances in FindMatchingSegments.
                foreach (PolylineSegment match in FindMatchingSegments(segments, bearing, recordedDistance, startPoint, endPoint, geometryOnly: true))
                {
                    double segmentDistance = match.Distance;
                    double roundedDistance = ParseRoundedDistance(RoundDistanceText(segmentDistance, precision), segmentDistance, precision);
                    // Snaps rounding noise. With lineDistance 25.00, a matched segment of 25.03 is
                    // stored as 25.00, while a segment of 12.51 covering part of the line keeps
                    // 12.51.
                    double originalDistance = Math.Abs(lineDistance - roundedDistance) <= DistanceAdjustmentTolerance ? lineDistance : roundedDistance;

                    // The overlay entry carries the boundary line's recorded bearing fields, not
                    // the bearing of the drawn segment. Its Segment is the 1-based from–to label
                    // of that segment on its own polyline.
                    overlaying.Add(new OverlayingSegment
                    {
                        LotNumber = GetLotNumber(match.Polyline, match.Polyline.LayerName),
                        Layer = StringTable.jq(),
                        Segment = FormatSegment(match.SegmentIndex, match.Polyline.Vertices.Count),
                        NS = line.NS,
                        Degrees = line.Degrees,
                        Minutes = line.Minutes,
                        EW = line.EW,
                        OriginalDistance = originalDistance
                    });
                }

                // A LotSegment is added even when no overlay segment matched, with an empty
                // OverlayingSegments list; LoadOverlayFile drops such entries when the file is
                // read back.
                result.Add(new LotSegment
                {
                    LotNumber = lotNumber,
                    Layer = StringTable.jG(),
                    NS = line.NS,
                    Degrees = line.Degrees,
                    Minutes = line.Minutes,
                    EW = line.EW,
                    Distance = lineDistance,
                    BoundarySegment = (line.From?.Trim() ?? string.Empty) + StringTable.BBk() + (line.To?.Trim() ?? string.Empty),
                    OverlayingSegments = overlaying
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Uses the same matching as BuildLotOverlays, but over any of the given layers. Each overlay
    /// entry records the polyline's own layer name and a block number from XData. It keeps the
    /// rounded drawn length without snapping, and BalanceOverlayDistances reconciles those lengths
    /// afterwards.
    /// </summary>
    private static List<LotSegment> BuildLayerOverlays(
        IReadOnlyList<ScPolyline> polylines,
        IReadOnlyList<LdcBoundaryData> boundaries,
        int precision,
        IReadOnlyCollection<string> layerNames)
    {
        List<LotSegment> result = new List<LotSegment>();
        List<ScPolyline> lotPolylines = polylines.Where(
                (ScPolyline polyline) => IsOnLayer(polyline, StringTable.jG()))
            .ToList();

        // A polyline is taken if its layer equals any of the requested names, ignoring case.
        List<ScPolyline> overlayPolylines = polylines.Where((ScPolyline polyline) => layerNames.Any((string layerName) => IsOnLayer(polyline, layerName))).ToList();

        foreach (ScPolyline lotPolyline in lotPolylines)
        {
            string lotNumber = GetLotNumber(lotPolyline, lotPolyline.LayerName);

            LdcBoundaryData boundary = boundaries.FirstOrDefault((LdcBoundaryData data) => string.Equals(data.LotNumber, lotNumber, StringComparison.OrdinalIgnoreCase));
            if (boundary == null)
            {
                continue;
            }

            foreach (BoundaryLine line in boundary.Lines)
            {
                if (!TryGetVertexIndices(line, lotPolyline.Vertices.Count, out int fromIndex, out int toIndex) || !TryParseDistance(line.Distance, out double recordedDistance))
                {
                    continue;
                }

                double lineDistance = ParseRoundedDistance(RoundDistanceText(recordedDistance, precision), recordedDistance, precision);
                ResolveLineGeometry(line, lotPolyline, fromIndex, toIndex, out ScPoint startPoint, out ScPoint endPoint, out double bearing);
                List<OverlayingSegment> overlaying = new List<OverlayingSegment>();
                List<PolylineSegment> segments = new List<PolylineSegment>();
                foreach (ScPolyline overlayPolyline in overlayPolylines)
                {
                    for (int index = 0; index < overlayPolyline.Vertices.Count; index++)
                    {
                        ScPoint segmentStart = overlayPolyline.Vertices[index];
                        ScPoint segmentEnd = overlayPolyline.Vertices[(index + 1) % overlayPolyline.Vertices.Count];
                        segments.Add(new PolylineSegment(overlayPolyline, index, segmentStart, segmentEnd, ComputeBearing(segmentStart, segmentEnd), ScPoint.PreciseDistance(segmentStart, segmentEnd)));
                    }
                }

                foreach (PolylineSegment match in FindMatchingSegments(segments, bearing, recordedDistance, startPoint, endPoint, geometryOnly: true))
                {
                    double segmentDistance = match.Distance;
                    double roundedDistance = ParseRoundedDistance(RoundDistanceText(segmentDistance, precision), segmentDistance, precision);
                    string layerName = match.Polyline.LayerName;
                    string overlayLotNumber = GetLotNumber(match.Polyline, layerName);
                    // For primary-layer overlays LotIdentifier stays null, so BuildCorrections and
                    // GetCorrectionKeys fall back to LotNumber; for that layer the keys also take
                    // the block number.
                    bool isPrimaryLayer = layerName.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase);

                    overlaying.Add(new OverlayingSegment
                    {
                        LotNumber = overlayLotNumber,
                        LotIdentifier = isPrimaryLayer ? null : overlayLotNumber,
                        BlockNumber = GetBlockNumber(match.Polyline),
                        Layer = layerName,
                        Segment = FormatSegment(match.SegmentIndex, match.Polyline.Vertices.Count),
                        NS = line.NS,
                        Degrees = line.Degrees,
                        Minutes = line.Minutes,
                        EW = line.EW,
                        OriginalDistance = roundedDistance
                    });
                }

                result.Add(new LotSegment
                {
                    LotNumber = lotNumber,
                    Layer = StringTable.jG(),
                    NS = line.NS,
                    Degrees = line.Degrees,
                    Minutes = line.Minutes,
                    EW = line.EW,
                    Distance = lineDistance,
                    BoundarySegment = (line.From?.Trim() ?? string.Empty) + StringTable.BBk() + (line.To?.Trim() ?? string.Empty),
                    OverlayingSegments = overlaying
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Supplies the line's start point, end point and bearing for matching. Stored coordinates take
    /// precedence over polyline vertices, and a recorded bearing takes precedence over one computed
    /// from the chosen points.
    /// </summary>
    private static void ResolveLineGeometry(
        BoundaryLine line,
        ScPolyline polyline,
        int fromIndex,
        int toIndex,
        out ScPoint startPoint,
        out ScPoint endPoint,
        out double bearing)
    {
        // Coordinates count as present when any of the four values is non-zero, so a line stored
        // with all four at zero falls back to the polyline vertices.
        bool hasCoordinates = line.FromX != 0 || line.FromY != 0 || line.ToX != 0 || line.ToY != 0;
        // Labels are 1-based, and TryGetVertexIndices has already checked that they lie within 1
        // to the vertex count, so the modulo leaves the index unchanged: label 4 on a 4-vertex
        // polyline reads vertex index 3.
        ScPoint fromVertex = polyline.Vertices[(fromIndex - 1) % polyline.Vertices.Count];
        ScPoint toVertex = polyline.Vertices[(toIndex - 1) % polyline.Vertices.Count];
        startPoint = hasCoordinates ? new ScPoint(line.FromX, line.FromY, 0.0) : fromVertex;
        endPoint = hasCoordinates ? new ScPoint(line.ToX, line.ToY, 0.0) : toVertex;
        // The computed fallback uses ComputeBearing's convention, degrees clockwise from the
        // positive Y axis.
        bearing = TryComputeAzimuth(line.NS, line.Degrees, line.Minutes, line.EW, out double azimuth) ? azimuth : ComputeBearing(startPoint, endPoint);
    }

    /// <summary>
    /// Finds the overlay segments lying on a boundary line, in three tiers; each later tier runs
    /// only if the earlier ones found nothing. The first tier needs both endpoints close to the
    /// line's endpoints in either direction, the second needs collinear overlap, and the third
    /// needs a matching bearing with a compatible length. The result may be empty.
    /// </summary>
    private static List<PolylineSegment> FindMatchingSegments(
        IReadOnlyList<PolylineSegment> segments,
        double bearing,
        double distance,
        ScPoint startPoint,
        ScPoint endPoint,
        bool geometryOnly)
    {
        // geometryOnly picks 5 degrees, 0.2 relative length and 0.1 units at the endpoints;
        // otherwise the limits are 15 degrees, 0.4 and 1.0.
        double angleTolerance = geometryOnly ? 5.0 : 15.0;
        double distanceTolerance = geometryOnly ? 0.2 : 0.4;
        double endpointTolerance = geometryOnly ? 0.1 : 1.0;

        List<PolylineSegment> matches = new List<PolylineSegment>();
        foreach (PolylineSegment segment in segments)
        {
            // Near means strictly less than the endpoint tolerance from the corresponding end of
            // the line.
            bool startNear = ScPoint.PreciseDistance(segment.Start, startPoint) < endpointTolerance;
            bool endNear = ScPoint.PreciseDistance(segment.End, endPoint) < endpointTolerance;
            bool startReversedNear = ScPoint.PreciseDistance(segment.Start, endPoint) < endpointTolerance;
            bool endReversedNear = ScPoint.PreciseDistance(segment.End, startPoint) < endpointTolerance;

            // A segment drawn from the line's end to its start matches just as one drawn in the
            // same direction does.
            if ((startNear && endNear) || (startReversedNear && endReversedNear))
            {
                matches.Add(segment);
            }
        }

        if (matches.Count > 0)
        {
            return matches;
        }

        foreach (PolylineSegment segment in segments)
        {
            // The perpendicular offset limit of 0.03 is fixed and does not follow geometryOnly;
            // only the angle tolerance does.
            if (IsCollinearOverlap(segment, startPoint, endPoint, bearing, 0.03, angleTolerance))
            {
                matches.Add(segment);
            }
        }

        if (matches.Count > 0)
        {
            return matches;
        }

        // This tier compares bearings in one direction only: a segment drawn opposite to the
        // line's bearing differs by about 180 degrees and is not accepted here.
        double normalizedBearing = NormalizeAngle(bearing);
        List<PolylineSegment> bearingMatches = new List<PolylineSegment>();
        foreach (PolylineSegment segment in segments)
        {
            double segmentBearing = NormalizeAngle(segment.Bearing);
            // Takes the shorter way round the circle: bearings 358 and 2 differ by 4, not 356.
            double angleDelta = Math.Min(Math.Abs(segmentBearing - normalizedBearing), 360.0 - Math.Abs(segmentBearing - normalizedBearing));
            double allowedDelta = angleTolerance;
            // Short lines get a wider angle allowance, e.g. 5 degrees becomes 7.5 for a line under
            // 10 units, since a small end offset turns a short segment's bearing further.
            if (distance < 10.0)
            {
                allowedDelta *= 1.5;
            }

            if (angleDelta <= allowedDelta)
            {
                bearingMatches.Add(segment);
            }
        }

        // Bearing-matched segments must also pass IsDistanceCompatible against the recorded
        // distance, which accepts full, fractional and multiple lengths.
        List<PolylineSegment> distanceMatches = new List<PolylineSegment>();
        foreach (PolylineSegment segment in bearingMatches)
        {
            if (IsDistanceCompatible(segment.Distance, distance, distanceTolerance))
            {
                distanceMatches.Add(segment);
            }
        }

        return distanceMatches;
    }

    /// <summary>
    /// True when the segment runs parallel to the line in either direction within angleTolerance,
    /// both of its endpoints sit within offsetTolerance of the infinite line through startPoint and
    /// endPoint, and at least 0.01 of it projects inside the line's extent.
    /// </summary>
    private static bool IsCollinearOverlap(
        PolylineSegment segment,
        ScPoint startPoint,
        ScPoint endPoint,
        double bearing,
        double offsetTolerance,
        double angleTolerance)
    {
        double segmentBearing = NormalizeAngle(segment.Bearing);
        double lineBearing = NormalizeAngle(bearing);
        double forwardDelta = Math.Min(Math.Abs(segmentBearing - lineBearing), 360.0 - Math.Abs(segmentBearing - lineBearing));

        // The reversed bearing lets a segment drawn against the line's direction pass the angle
        // test.
        double reversedBearing = NormalizeAngle(segmentBearing + 180.0);
        double reversedDelta = Math.Min(Math.Abs(reversedBearing - lineBearing), 360.0 - Math.Abs(reversedBearing - lineBearing));
        if (forwardDelta > angleTolerance && reversedDelta > angleTolerance)
        {
            return false;
        }

        // Offsets are measured to the infinite line, so only the overlap check below keeps a
        // segment lying beyond either end from matching.
        double startOffset = DistanceToLine(segment.Start, startPoint, endPoint);
        double endOffset = DistanceToLine(segment.End, startPoint, endPoint);
        if (startOffset > offsetTolerance || endOffset > offsetTolerance)
        {
            return false;
        }

        double overlap = GetOverlapLength(segment, startPoint, endPoint);
        return overlap >= 0.01;
    }

    private static double GetOverlapLength(PolylineSegment segment, ScPoint startPoint, ScPoint endPoint)
    {
        double startProjection = ProjectOntoLine(segment.Start, startPoint, endPoint);
        double endProjection = ProjectOntoLine(segment.End, startPoint, endPoint);
        double lineLength = ScPoint.PreciseDistance(startPoint, endPoint);
        double overlapStart = Math.Max(0.0, Math.Min(startProjection, endProjection));
        double overlapEnd = Math.Min(lineLength, Math.Max(startProjection, endProjection));
        return Math.Max(0.0, overlapEnd - overlapStart);
    }

    /// <summary>
    /// Signed distance along the line from lineStart to the foot of the perpendicular from point;
    /// negative values lie before lineStart.
    /// </summary>
    private static double ProjectOntoLine(ScPoint point, ScPoint lineStart, ScPoint lineEnd)
    {
        double dx = lineEnd.PreciseX - lineStart.PreciseX;
        double dy = lineEnd.PreciseY - lineStart.PreciseY;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A line shorter than 0.001 has no usable direction, so every point projects to 0 and
        // GetOverlapLength then returns 0.
        if (length < 0.001)
        {
            return 0.0;
        }

        double px = point.PreciseX - lineStart.PreciseX;
        double py = point.PreciseY - lineStart.PreciseY;
        return ((px * dx) + (py * dy)) / length;
    }

    /// <summary>
    /// Accepts a candidate length that is close to the expected one, close to a simple fraction of
    /// it, or between 1.5 and 3 times it. With expected 30 and tolerance 0.2, 34 passes as ratio
    /// 1.13, 15.5 passes against the half length 15, and 70 passes as ratio 2.33. 40 fails, since
    /// ratio 1.33 falls between the bands and matches no fraction.
    /// </summary>
    private static bool IsDistanceCompatible(double candidateDistance, double expectedDistance, double tolerance)
    {
        // A non-positive expected distance never matches.
        if (expectedDistance <= 0.0)
        {
            return false;
        }

        double ratio = candidateDistance / expectedDistance;
        if (ratio >= 1.0 - tolerance && ratio <= 1.0 + tolerance)
        {
            return true;
        }

        // The fractions cover a line split into 2, 3, 4, 5, 6 or 8 roughly equal pieces, each
        // accepted within 10 percent.
        double[] fractions = [0.5, 0.333, 0.25, 0.2, 0.167, 0.125];
        foreach (double fraction in fractions)
        {
            double partialDistance = expectedDistance * fraction;
            if (partialDistance <= 0.0)
            {
                continue;
            }

            double partialRatio = candidateDistance / partialDistance;
            if (partialRatio >= 0.9 && partialRatio <= 1.1)
            {
                return true;
            }
        }

        double multipleRatio = candidateDistance / expectedDistance;
        return multipleRatio >= 1.5 && multipleRatio <= 3.0;
    }

    /// <summary>
    /// Uses Atan2 of the X change over the Y change, giving degrees clockwise from the positive Y
    /// axis: a step of +X is 90 and a step of -Y is 180.
    /// </summary>
    private static double ComputeBearing(ScPoint startPoint, ScPoint endPoint)
    {
        return NormalizeAngle(Math.Atan2(endPoint.PreciseX - startPoint.PreciseX, endPoint.PreciseY - startPoint.PreciseY) * (180.0 / Math.PI));
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend, so a negative remainder is shifted up: -30
    /// becomes 330 and 725 becomes 5.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        angle %= 360.0;
        return angle < 0.0 ? angle + 360.0 : angle;
    }

    /// <summary>
    /// For each lot segment, compares the rounded lot distance with the rounded sum of its overlay
    /// distances. A non-zero gap no larger than DistanceAdjustmentTolerance goes onto one overlay:
    /// the only one, the shortest when the sum is short, or the longest when it is long.
    /// OriginalDistance changes in place, and one report line is returned per change.
    /// </summary>
    private static List<string> BalanceOverlayDistances(List<LotSegment> lotSegments, int precision)
    {
        List<string> adjustments = new List<string>();
        foreach (LotSegment lotSegment in lotSegments)
        {
            List<OverlayingSegment> overlaying = lotSegment.OverlayingSegments;
            if (overlaying.Count == 0)
            {
                continue;
            }

            double lotDistance = Math.Round(lotSegment.Distance, precision);
            double overlayTotal = Math.Round(overlaying.Sum((OverlayingSegment segment) => segment.OriginalDistance), precision);
            double difference = lotDistance - overlayTotal;
            // Skips an exact match and any gap too large to be rounding, e.g. a lot of 50.00 with
            // overlays summing to 49.90.
            if (Math.Abs(difference) <= 0.0 || Math.Abs(difference) > DistanceAdjustmentTolerance)
            {
                continue;
            }

            if (overlaying.Count == 1)
            {
                OverlayingSegment single = overlaying[0];
                double previousDistance = single.OriginalDistance;
                double adjustedDistance = Math.Round(previousDistance + difference, precision);
                single.OriginalDistance = adjustedDistance;
                adjustments.Add(
                    StringTable.CBh() + GetLotLabel(single) + StringTable.CBI() + single.Segment + StringTable.bIz() +
                    StringTable.CBi() + FormatDistance(previousDistance, precision) + StringTable.CBJ() + FormatDistance(adjustedDistance, precision) + StringTable.bDQ() +
                    StringTable.CBj() + lotSegment.LotNumber + StringTable.CBK() + lotSegment.BoundarySegment + StringTable.Bbb());
                continue;
            }

            // A short sum lengthens the shortest overlay: lot 50.00 with overlays 20.00 and 29.97
            // gives a gap of 0.03, and the 20.00 overlay becomes 20.03. On ties, the first overlay
            // in list order is picked.
            if (difference > 0.0)
            {
                OverlayingSegment shortest = overlaying.OrderBy((OverlayingSegment segment) => segment.OriginalDistance).First();
                double previousDistance = shortest.OriginalDistance;
                double adjustedDistance = Math.Round(previousDistance + difference, precision);
                shortest.OriginalDistance = adjustedDistance;

                adjustments.Add(
                    StringTable.CBh() + GetLotLabel(shortest) + StringTable.CBI() + shortest.Segment + StringTable.bIz() +
                    StringTable.CBk() + FormatDistance(difference, precision) + StringTable.CBL() + FormatDistance(previousDistance, precision) + StringTable.bDQ() +
                    StringTable.CBl() + FormatDistance(adjustedDistance, precision) + StringTable.CBM() + lotSegment.LotNumber + StringTable.CBK() + lotSegment.BoundarySegment + StringTable.Bbb());
            }
            else
            {
                // A long sum shortens the longest overlay: lot 30.00 with overlays 10.00 and 20.04
                // gives -0.04, and the 20.04 overlay becomes 20.00.
                OverlayingSegment longest = overlaying.OrderByDescending((OverlayingSegment segment) => segment.OriginalDistance).First();
                double previousDistance = longest.OriginalDistance;
                double adjustedDistance = Math.Round(previousDistance + difference, precision);
                // The result is kept at 0.01 or more, so an adjusted overlay never reaches zero or
                // below.
                if (adjustedDistance < 0.01)
                {
                    adjustedDistance = 0.01;
                }

                longest.OriginalDistance = adjustedDistance;
                adjustments.Add(
                    StringTable.CBh() + GetLotLabel(longest) + StringTable.CBI() + longest.Segment + StringTable.bIz() +
                    StringTable.CBm() + FormatDistance(Math.Abs(difference), precision) + StringTable.CBL() + FormatDistance(previousDistance, precision) + StringTable.bDQ() +
                    StringTable.CBl() + FormatDistance(adjustedDistance, precision) + StringTable.CBM() + lotSegment.LotNumber + StringTable.CBK() + lotSegment.BoundarySegment + StringTable.Bbb());
            }
        }

        return adjustments;
    }

    /// <summary>
    /// Report lines use a fixed StringTable label when the overlay has no lot number.
    /// </summary>
    private static string GetLotLabel(OverlayingSegment segment)
    {
        return string.IsNullOrWhiteSpace(segment.LotNumber) ? StringTable.bHP() : segment.LotNumber;
    }

    /// <summary>
    /// Formats with the invariant culture, so report values use a period as decimal separator
    /// regardless of the machine's locale.
    /// </summary>
    private static string FormatDistance(double value, int precision)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns overlay entries on the primary layer and the three extended layers into corrections.
    /// For each key from GetCorrectionKeys and each segment label, the returned map keeps the first
    /// correction seen. candidatesByKey keeps every correction that differs in distance, bearing or
    /// source fields. Entries on other layers, with no usable identifier, or with a blank segment
    /// label are skipped, and both maps compare keys ignoring case.
    /// </summary>
    private static Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>> BuildCorrections(
        IEnumerable<LotSegment> lotSegments,
        out Dictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>> candidatesByKey)
    {
        Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>> corrections = new Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>>(StringComparer.OrdinalIgnoreCase);
        candidatesByKey = new Dictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>>(StringComparer.OrdinalIgnoreCase);
        foreach (LotSegment lotSegment in lotSegments)
        {
            foreach (OverlayingSegment segment in lotSegment.OverlayingSegments)
            {
                string identifier = !string.IsNullOrWhiteSpace(segment.LotIdentifier) ? segment.LotIdentifier : segment.LotNumber;
                if (!segment.Layer.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) &&
                    !segment.Layer.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase) &&
                    !segment.Layer.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase) &&
                    !segment.Layer.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Primary-layer overlays need a LotNumber because their keys are built from it;
                // the others need an identifier, which is LotIdentifier or else LotNumber.
                bool missingIdentifier = segment.Layer.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase)
                    ? string.IsNullOrWhiteSpace(segment.LotNumber)
                    : string.IsNullOrWhiteSpace(identifier);
                if (missingIdentifier || string.IsNullOrWhiteSpace(segment.Segment))
                {
                    continue;
                }

                foreach (string key in GetCorrectionKeys(segment))
                {
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    if (!corrections.TryGetValue(key, out Dictionary<string, LdcCorrectedSegmentData> segmentCorrections))
                    {
                        segmentCorrections = new Dictionary<string, LdcCorrectedSegmentData>(StringComparer.OrdinalIgnoreCase);
                        corrections[key] = segmentCorrections;
                    }

                    if (!candidatesByKey.TryGetValue(key, out Dictionary<string, List<LdcCorrectedSegmentData>> segmentCandidates))
                    {
                        segmentCandidates = new Dictionary<string, List<LdcCorrectedSegmentData>>(StringComparer.OrdinalIgnoreCase);
                        candidatesByKey[key] = segmentCandidates;
                    }

                    if (!segmentCandidates.TryGetValue(segment.Segment, out List<LdcCorrectedSegmentData> candidates))
                    {
                        candidates = new List<LdcCorrectedSegmentData>();
                        segmentCandidates[segment.Segment] = candidates;
                    }

                    // A fresh correction is created for each key, so keys never share a correction
                    // instance. Its source fields come from the enclosing lot segment, not from
                    // the overlay.
                    LdcCorrectedSegmentData correction = CreateCorrection(segment, lotSegment);
                    // Two corrections count as duplicates when distance and bearing agree within
                    // 1E-09 and all four source fields match ignoring case. AngleDifference treats
                    // opposite bearings as equal, so a 10 degree bearing and a 190 degree bearing
                    // do not make separate candidates. An absent bearing compares as 0.
                    if (!candidates.Any((LdcCorrectedSegmentData existing) =>
                            Math.Abs(existing.Distance - correction.Distance) < 1E-09 &&
                            AngleDifference(existing.Bearing?.Azimuth ?? 0.0, correction.Bearing?.Azimuth ?? 0.0) < 1E-09 &&
                            string.Equals(existing.SourceLayer, correction.SourceLayer, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(existing.SourceLotNumber, correction.SourceLotNumber, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(existing.SourceBlockNumber, correction.SourceBlockNumber, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(existing.SourceBoundarySegment, correction.SourceBoundarySegment, StringComparison.OrdinalIgnoreCase)))
                    {
                        candidates.Add(correction);
                    }

                    // TryAdd keeps the first correction per label; later ones reach only the
                    // candidate list.
                    segmentCorrections.TryAdd(segment.Segment, correction);
                }
            }
        }

        return corrections;
    }

    /// <summary>
    /// Yields the lookup keys for one overlay, each ending in the StringTable.Bbc text plus the
    /// overlay's layer. A primary-layer overlay gets exactly one key, built from its lot number
    /// and, unless blank or a placeholder, its block number. The layer handled by
    /// GetBlockKeyVariants uses variants of the identifier, and the remaining layers use
    /// GetLayerKeyVariants.
    /// </summary>
    private static IEnumerable<string> GetCorrectionKeys(OverlayingSegment overlay)
    {
        if (overlay.Layer.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
        {
            // Normalized again here because BlockNumber may come from an overlay file read back
            // from disk rather than straight from GetBlockNumber.
            string blockNumber = NormalizeBlockNumber(overlay.BlockNumber);
            if (!string.IsNullOrWhiteSpace(blockNumber) && !IsPlaceholderBlock(blockNumber))
            {
                yield return overlay.LotNumber + StringTable.bvx() + blockNumber + StringTable.Bbc() + overlay.Layer;
                yield break;
            }

            yield return overlay.LotNumber + StringTable.Bbc() + overlay.Layer;
            yield break;
        }

        string identifier;
        if (string.IsNullOrWhiteSpace(overlay.LotIdentifier))
        {
            identifier = overlay.LotNumber;
        }
        else
        {
            identifier = overlay.LotIdentifier;
        }

        if (overlay.Layer.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            foreach (string key in GetBlockKeyVariants(identifier).Select((string variant) => variant + StringTable.Bbc() + overlay.Layer))
            {
                yield return key;
            }

            yield break;
        }

        // An overlay with neither LotIdentifier nor LotNumber yields no keys on these layers.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            yield break;
        }

        foreach (string key in GetLayerKeyVariants(identifier, overlay.Layer).Select((string variant) => variant + StringTable.Bbc() + overlay.Layer))
        {
            yield return key;
        }
    }

    /// <summary>
    /// Reads the corrections file into a map keyed by lot or block key variants, each ending in a
    /// fixed StringTable suffix; inner maps are keyed by each line's from–to label. Lines need both
    /// labels and a parseable distance, and the bearing is optional. A missing file adds a message
    /// and yields an empty map. A read or parse failure adds a message and returns whatever was
    /// collected before it.
    /// </summary>
    private static Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>> LoadBoundaryCorrections(string path, List<string> messages)
    {
        Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>> corrections = new Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path))
            {
                messages.Add(StringTable.CBN() + path + StringTable.CBn());
                return corrections;
            }

            using FileStream stream = File.OpenRead(path);
            foreach (LdcBoundaryData boundary in JsonSerializer.Deserialize<List<LdcBoundaryData>>(stream, SerializerOptions) ?? new List<LdcBoundaryData>())
            {
                // LotNumber is preferred as the key. A record without one falls back to its
                // BlockNumber, and a record with neither is skipped.
                string key = !string.IsNullOrWhiteSpace(boundary.LotNumber) ? boundary.LotNumber : (boundary.BlockNumber ?? string.Empty);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                var segmentCorrections = new Dictionary<string, LdcCorrectedSegmentData>(StringComparer.OrdinalIgnoreCase);
                foreach (BoundaryLine line in boundary.Lines)
                {
                    string fromLabel = line.From?.Trim() ?? string.Empty;
                    string toLabel = line.To?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(fromLabel) || string.IsNullOrWhiteSpace(toLabel) || !TryParseDistance(line.Distance, out double distance))
                    {
                        continue;
                    }

                    bool hasBearing = TryComputeAzimuth(line.NS, line.Degrees, line.Minutes, line.EW, out double azimuth);
                    // A repeated label within one record overwrites the earlier line.
                    segmentCorrections[fromLabel + StringTable.BBk() + toLabel] = new LdcCorrectedSegmentData(
                        distance,
                        true,
                        hasBearing,
                        hasBearing ? new LdcBearingData(line.NS, line.Degrees, line.Minutes, line.EW, azimuth) : null,
                        null,
                        null,
                        null,
                        null);
                }

                if (segmentCorrections.Count == 0)
                {
                    continue;
                }

                // All variants of one record point at the same inner map, and TryAdd leaves any
                // variant already claimed by an earlier record untouched.
                foreach (string variant in GetBlockKeyVariants(key).Select((string variant) => variant + StringTable.LookupString23873()))
                {
                    corrections.TryAdd(variant, segmentCorrections);
                }
            }

            // The success message is added only after every record has been processed.
            messages.Add(StringTable.CBO() + Path.GetFileName(path) + StringTable.aRH());
        }
        catch (IOException ioException)
        {
            messages.Add(StringTable.CBG() + Path.GetFileName(path) + StringTable.bIz() + ioException.Message);
        }
        catch (JsonException jsonException)
        {
            messages.Add(StringTable.CBg() + Path.GetFileName(path) + StringTable.bIz() + jsonException.Message);
        }
        catch (UnauthorizedAccessException accessException)
        {
            messages.Add(StringTable.CBH() + Path.GetFileName(path) + StringTable.bIz() + accessException.Message);
        }

        return corrections;
    }

    /// <summary>
    /// Reads the same corrections file again as position-based corrections. Each line with a
    /// parseable distance, a complete bearing and distinct start and end coordinates becomes a
    /// CorrectedSegment. A missing file yields an empty list with no message, while read and parse
    /// failures add a message.
    /// </summary>
    private static List<CorrectedSegment> LoadBlockCorrections(string path, List<string> messages)
    {
        List<CorrectedSegment> segments = new List<CorrectedSegment>();
        try
        {
            if (!File.Exists(path))
            {
                return segments;
            }

            using FileStream stream = File.OpenRead(path);
            foreach (LdcBoundaryData boundary in JsonSerializer.Deserialize<List<LdcBoundaryData>>(stream, SerializerOptions) ?? new List<LdcBoundaryData>())
            {
                foreach (BoundaryLine line in boundary.Lines)
                {
                    if (!TryParseDistance(line.Distance, out double distance) || !TryComputeAzimuth(line.NS, line.Degrees, line.Minutes, line.EW, out double azimuth))
                    {
                        continue;
                    }

                    ScPoint startPoint = new ScPoint(line.FromX, line.FromY, 0.0);
                    ScPoint endPoint = new ScPoint(line.ToX, line.ToY, 0.0);
                    // Endpoints closer than 0.001 carry no position and are skipped; this includes
                    // a line stored with all-zero coordinates.
                    if (ScPoint.PreciseDistance(startPoint, endPoint) <= 0.001)
                    {
                        continue;
                    }

                    // The owner is BlockNumber when it is not null, otherwise LotNumber; an empty
                    // BlockNumber string is kept as it is.
                    segments.Add(new CorrectedSegment(
                        boundary.BlockNumber ?? boundary.LotNumber,
                        (line.From?.Trim() ?? string.Empty) + StringTable.BBk() + (line.To?.Trim() ?? string.Empty),
                        startPoint,
                        endPoint,
                        new LdcCorrectedSegmentData(distance, true, true, new LdcBearingData(line.NS, line.Degrees, line.Minutes, line.EW, azimuth), null, null, null, null)));
                }
            }

            // A count message is only added when at least one segment was read.
            if (segments.Count > 0)
            {
                messages.Add(StringTable.bQb() + segments.Count + StringTable.CBo() + Path.GetFileName(path) + StringTable.aRH());
            }
        }
        catch (IOException ioException)
        {
            messages.Add(StringTable.CBG() + Path.GetFileName(path) + StringTable.CBP() + ioException.Message);
        }
        catch (JsonException jsonException)
        {
            messages.Add(StringTable.CBg() + Path.GetFileName(path) + StringTable.CBP() + jsonException.Message);
        }
        catch (UnauthorizedAccessException accessException)
        {
            messages.Add(StringTable.CBH() + Path.GetFileName(path) + StringTable.CBP() + accessException.Message);
        }

        return segments;
    }

    /// <summary>
    /// Yields the trimmed value, then a normalized form with one StringTable pattern removed and
    /// another replaced, then that normalized form with a fixed prefix. Nothing is yielded for a
    /// blank value. Repeats are possible when normalization changes nothing, and callers tolerate
    /// them because TryAdd and the candidate check ignore a second identical entry.
    /// </summary>
    private static IEnumerable<string> GetBlockKeyVariants(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            yield return value.Trim();
        }

        // value may be null here, so it is replaced by an empty string before the regex runs.
        string normalized = Regex.Replace(value ?? string.Empty, StringTable.LookupString23875(), string.Empty, RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, StringTable.bPI(), StringTable.bDQ()).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            yield break;
        }

        yield return normalized;
        yield return StringTable.bPH() + normalized;
    }

    /// <summary>
    /// Yields the trimmed identifier and its layer-specific normalized form. For two of the
    /// extended layers it also yields that form with a layer-specific prefix. A blank normalized
    /// form ends the sequence after the trimmed identifier.
    /// </summary>
    private static IEnumerable<string> GetLayerKeyVariants(string identifier, string layerName)
    {
        if (!string.IsNullOrWhiteSpace(identifier))
        {
            yield return identifier.Trim();
        }

        string normalized = NormalizeLotIdentifier(identifier, layerName);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            yield break;
        }

        yield return normalized;

        if (layerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            yield return StringTable.bSr() + normalized;
            yield break;
        }

        if (layerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            yield return StringTable.bSS() + normalized;
        }
    }

    /// <summary>
    /// Strips a pattern chosen by layer, then applies the same replacement used for block numbers
    /// and trims. Layers without a pattern only get the replacement.
    /// </summary>
    private static string NormalizeLotIdentifier(string identifier, string layerName)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return string.Empty;
        }

        string normalized = identifier.Trim();
        if (layerName.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            normalized = Regex.Replace(normalized, StringTable.bSv(), string.Empty, RegexOptions.IgnoreCase);
        }
        else if (layerName.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            normalized = Regex.Replace(normalized, StringTable.bSV(), string.Empty, RegexOptions.IgnoreCase);
        }

        return Regex.Replace(normalized, StringTable.bPI(), StringTable.bDQ()).Trim();
    }

    /// <summary>
    /// Copies source into target. A key missing from target takes source's inner map itself, not a
    /// copy, so later writes through either dictionary affect both. For a key already present, each
    /// source label overwrites the target's entry.
    /// </summary>
    private static void MergeCorrections(
        Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>> target,
        Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>> source)
    {
        foreach (KeyValuePair<string, Dictionary<string, LdcCorrectedSegmentData>> entry in source)
        {
            if (!target.TryGetValue(entry.Key, out Dictionary<string, LdcCorrectedSegmentData> existing))
            {
                target[entry.Key] = entry.Value;
                continue;
            }

            foreach (KeyValuePair<string, LdcCorrectedSegmentData> segment in entry.Value)
            {
                existing[segment.Key] = segment.Value;
            }
        }
    }

    /// <summary>
    /// Maps segment label to a correction for overlay-layer entries with a positive distance.
    /// Labels are not qualified by lot, so when two lot segments list the same overlay label, the
    /// later one in the list wins.
    /// </summary>
    private static Dictionary<string, LdcCorrectedSegmentData> BuildLotCorrections(IEnumerable<LotSegment> lotSegments)
    {
        Dictionary<string, LdcCorrectedSegmentData> corrections = new Dictionary<string, LdcCorrectedSegmentData>(StringComparer.OrdinalIgnoreCase);
        foreach (OverlayingSegment segment in lotSegments.SelectMany((LotSegment lotSegment) => lotSegment.OverlayingSegments))
        {
            if (!segment.Layer.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(segment.Segment) ||
                segment.OriginalDistance <= 0.0)
            {
                continue;
            }

            corrections[segment.Segment] = CreateCorrection(segment);
        }

        return corrections;
    }

    /// <summary>
    /// The second argument is always true, and a bearing is attached only when all four bearing
    /// fields parse. The source fields stay null when no source lot segment is given.
    /// </summary>
    private static LdcCorrectedSegmentData CreateCorrection(OverlayingSegment segment, LotSegment sourceOverlay = null)
    {
        bool hasBearing = TryComputeAzimuth(segment.NS, segment.Degrees, segment.Minutes, segment.EW, out double azimuth);
        return new LdcCorrectedSegmentData(
            segment.OriginalDistance,
            true,
            hasBearing,
            hasBearing ? new LdcBearingData(segment.NS, segment.Degrees, segment.Minutes, segment.EW, azimuth) : null,
            sourceOverlay?.Layer,
            sourceOverlay?.LotNumber,
            sourceOverlay?.BlockNumber,
            sourceOverlay?.BoundarySegment);
    }

    /// <summary>
    /// Succeeds only when both labels are non-blank, the line is not excluded, both parse as
    /// invariant integers and both fall within 1 to vertexCount. With 4 vertices, labels 3 and 4
    /// succeed, while 0 or 5 fail.
    /// </summary>
    private static bool TryGetVertexIndices(BoundaryLine line, int vertexCount, out int fromIndex, out int toIndex)
    {
        fromIndex = 0;
        toIndex = 0;
        if (!TryGetEndpoints(line, out string fromLabel, out string toLabel) ||
            IsExcludedLine(fromLabel, toLabel))
        {
            return false;
        }

        if (!int.TryParse(fromLabel, NumberStyles.Integer, CultureInfo.InvariantCulture, out fromIndex) ||
            !int.TryParse(toLabel, NumberStyles.Integer, CultureInfo.InvariantCulture, out toIndex))
        {
            return false;
        }

        return fromIndex >= 1 && fromIndex <= vertexCount && toIndex >= 1 && toIndex <= vertexCount;
    }

    /// <summary>
    /// Used when loading boundary data. It only checks that the distance text is non-blank;
    /// TryParseDistance decides later whether it is a number.
    /// </summary>
    private static bool IsUsableLine(BoundaryLine line)
    {
        return TryGetEndpoints(line, out string _, out string _) &&
               !string.IsNullOrWhiteSpace(line.Distance);
    }

    /// <summary>
    /// Labels are trimmed, and a null label becomes empty.
    /// </summary>
    private static bool TryGetEndpoints(BoundaryLine line, out string fromLabel, out string toLabel)
    {
        fromLabel = line.From?.Trim() ?? string.Empty;
        toLabel = line.To?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(fromLabel) &&
               !string.IsNullOrWhiteSpace(toLabel);
    }

    /// <summary>
    /// Excludes a line when its to-label equals one fixed value and its from-label starts with
    /// another fixed value, or when its from-label equals a third; all comparisons ignore case.
    /// </summary>
    private static bool IsExcludedLine(string fromLabel, string toLabel)
    {
        bool toMatches = string.Equals(toLabel, StringTable.JL(), StringComparison.OrdinalIgnoreCase);
        return (string.Equals(fromLabel, StringTable.bou(), StringComparison.OrdinalIgnoreCase) && toMatches) ||
               string.Equals(fromLabel, StringTable.CBp(), StringComparison.OrdinalIgnoreCase) ||
               (fromLabel.StartsWith(StringTable.bou(), StringComparison.OrdinalIgnoreCase) && toMatches);
    }

    /// <summary>
    /// Perpendicular distance from point to the infinite line through lineStart and lineEnd, found
    /// as the cross product divided by the line length. For a line shorter than 0.001, it is the
    /// distance to lineStart instead.
    /// </summary>
    private static double DistanceToLine(ScPoint point, ScPoint lineStart, ScPoint lineEnd)
    {
        double dx = lineEnd.PreciseX - lineStart.PreciseX;
        double dy = lineEnd.PreciseY - lineStart.PreciseY;
        double length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length < 0.001)
        {
            return ScPoint.PreciseDistance(point, lineStart);
        }

        double px = point.PreciseX - lineStart.PreciseX;
        double py = point.PreciseY - lineStart.PreciseY;
        // Example: for the line from (0,0) to (10,0) and the point (3,2), the result is |10*2 -
        // 0*3| / 10 = 2.
        return Math.Abs((dx * py) - (dy * px)) / length;
    }

    /// <summary>
    /// Converts a 0-based segment index to a 1-based from–to label joined by the StringTable.BBk
    /// text, wrapping the last segment back to vertex 1. On a 4-vertex polyline, index 1 gives 2
    /// and 3, and index 3 gives 4 and 1.
    /// </summary>
    private static string FormatSegment(int segmentIndex, int vertexCount)
    {
        int fromVertex = segmentIndex + 1;
        int toVertex = ((segmentIndex + 1) % vertexCount) + 1;
        if (segmentIndex == vertexCount - 1)
        {
            toVertex = 1;
        }

        return fromVertex + StringTable.BBk() + toVertex;
    }

    /// <summary>
    /// Reads the lot number from the entity's XData strings. The first string holding a JSON object
    /// with one of the listed properties wins; otherwise the first string is returned as it is.
    /// With no strings at all, an entity on the overlay layer gets a fixed StringTable value, and
    /// any other entity gets a StringTable prefix plus the value of EnsureHandle.
    /// </summary>
    private static string GetLotNumber(ScEntity entity, string layerName)
    {
        // Group code 1000 marks a string item in DXF extended data; blank strings are ignored and
        // the rest are trimmed.
        List<string> values = entity.XData.Items
            .Where((CadXDataItem item) => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
            .Select((CadXDataItem item) => item.StringValue.Trim())
            .ToList();

        if (values.Count == 0)
        {
            return layerName.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase) ? StringTable.bZe() : StringTable.CBQ() + entity.EnsureHandle();
        }

        foreach (string value in values)
        {
            if (TryReadJsonProperty(value, [StringTable.bVL(), StringTable.cS(), StringTable.bVl(), StringTable.aKM(), StringTable.WJ()], out string lotNumber))
            {
                return lotNumber ?? string.Empty;
            }
        }

        return values[0];
    }

    /// <summary>
    /// Scans XData strings in order and returns the first block number found, normalized, either
    /// from a JSON property or from group 1 of a StringTable regex. Returns null when none is
    /// found. A JSON property that normalizes to nothing still ends the scan, with null.
    /// </summary>
    private static string GetBlockNumber(ScEntity entity)
    {
        foreach (string value in entity.XData.Items
                     .Where((CadXDataItem item) => item.Code == 1000 && !string.IsNullOrWhiteSpace(item.StringValue))
                     .Select((CadXDataItem item) => item.StringValue.Trim())
                     .ToList())
        {
            if (TryReadJsonProperty(value, [StringTable.bVn(), StringTable.tp(), StringTable.WJ(), StringTable.bWc()], out string blockNumber))
            {
                return NormalizeBlockNumber(blockNumber);
            }

            System.Text.RegularExpressions.Match match = Regex.Match(
                value,
                StringTable.CBq(),
                RegexOptions.IgnoreCase);

            if (match.Success)
            {
                return NormalizeBlockNumber(match.Groups[1].Value);
            }
        }

        return null;
    }

    /// <summary>
    /// Removes one StringTable pattern, applies the shared replacement and trims. A blank input or
    /// a blank result becomes null.
    /// </summary>
    private static string NormalizeBlockNumber(string blockNumber)
    {
        if (string.IsNullOrWhiteSpace(blockNumber))
        {
            return null;
        }

        string normalized = Regex.Replace(blockNumber.Trim(), StringTable.CBR(), string.Empty, RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, StringTable.bPI(), StringTable.bDQ()).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Compares the block number, after the shared replacement, with five fixed values ignoring
    /// case; a match makes GetCorrectionKeys build the key without a block.
    /// </summary>
    private static bool IsPlaceholderBlock(string blockNumber)
    {
        string normalized = Regex.Replace(
            blockNumber.Trim(),
            StringTable.bPI(),
            StringTable.bDQ());

        return normalized.Equals(StringTable.aNx(), StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(StringTable.bST(), StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(StringTable.bSt(), StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(StringTable.BBk(), StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(StringTable.bPE(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only strings that start with the expected opening character are parsed. Property names are
    /// tried in priority order, and the first name that is present decides the result even if its
    /// value is blank. A numeric value is read as its raw text, and any other non-string value
    /// counts as blank.
    /// </summary>
    private static bool TryReadJsonProperty(string json, string[] propertyNames, out string result)
    {
        result = null;
        if (!json.TrimStart().StartsWith(StringTable.Bbh(), StringComparison.Ordinal))
        {
            return false;
        }

        // Malformed JSON is swallowed and reported as not found, so callers move on to the next
        // XData string or to their own fallback.
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            foreach (string propertyName in propertyNames)
            {
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        result = property.Value.ValueKind == JsonValueKind.Number
                            ? property.Value.GetRawText()
                            : property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
                        return !string.IsNullOrWhiteSpace(result);
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return false;
    }

    private static bool IsOnLayer(ScPolyline polyline, string layerName)
    {
        return polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes every occurrence of one StringTable string before parsing, then accepts
    /// invariant-culture numbers with thousands separators and exponents. Null text fails to parse.
    /// </summary>
    private static bool TryParseDistance(string text, out double distance)
    {
        return double.TryParse(
            (text ?? string.Empty).Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal),
            NumberStyles.Float | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture,
            out distance);
    }

    /// <summary>
    /// Missing or non-integer settings give the fallback, and parsed values are clamped, so 15
    /// becomes 10 and -1 becomes 0.
    /// </summary>
    private static int ReadPrecision(IReadOnlyDictionary<string, string> settings, string key, int fallback)
    {
        if (!settings.TryGetValue(key, out string text) ||
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            return fallback;
        }

        return Math.Clamp(value, 0, 10);
    }

    /// <summary>
    /// A missing, empty or whitespace setting gives the fallback.
    /// </summary>
    private static string ReadSetting(IReadOnlyDictionary<string, string> settings, string key, string fallback)
    {
        if (!settings.TryGetValue(key, out string value) || string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return value;
    }

    /// <summary>
    /// Returns the value of the first key whose setting parses as an invariant number, or 0 when
    /// none does.
    /// </summary>
    private static double ReadDouble(IReadOnlyDictionary<string, string> settings, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (settings.TryGetValue(key, out string text) &&
                double.TryParse(
                    text,
                    NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture,
                    out double value))
            {
                return value;
            }
        }

        return 0.0;
    }

    /// <summary>
    /// Rounds in two steps: the double is first rounded to one extra digit and its text parsed into
    /// a decimal, then the decimal is rounded to precision with round-half-to-even. Because the
    /// decimal step rounds on the printed digits, 12.345 gives 12.34 and 12.355 gives 12.36 at
    /// precision 2.
    /// </summary>
    private static string RoundDistanceText(double value, int precision)
    {
        precision = Math.Clamp(precision, 0, 10);
        double rounded = Math.Round(value, precision + 1);

        decimal exact = decimal.Parse(
            rounded.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);

        return Math.Round(exact, precision, MidpointRounding.ToEven)
            .ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns rounded text back into a number. An unparseable, NaN or infinite result falls back to
    /// the original value rounded to precision.
    /// </summary>
    private static double ParseRoundedDistance(string text, double fallback, int precision)
    {
        return double.TryParse(
                   text,
                   NumberStyles.Float | NumberStyles.AllowThousands,
                   CultureInfo.InvariantCulture,
                   out double value) &&
               !double.IsNaN(value) &&
               !double.IsInfinity(value)
            ? value
            : Math.Round(fallback, precision);
    }

    /// <summary>
    /// Succeeds only when all four bearing parts are non-blank and degrees and minutes parse as
    /// invariant numbers. The two direction texts are not checked here, so an unrecognised pair
    /// takes ToAzimuth's last case.
    /// </summary>
    private static bool TryComputeAzimuth(string northSouth, string degreesText, string minutesText, string eastWest, out double azimuth)
    {
        azimuth = 0.0;
        if (string.IsNullOrWhiteSpace(northSouth) ||
            string.IsNullOrWhiteSpace(degreesText) ||
            string.IsNullOrWhiteSpace(minutesText) ||
            string.IsNullOrWhiteSpace(eastWest) ||
            !double.TryParse(degreesText, NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees) ||
            !double.TryParse(minutesText, NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes))
        {
            return false;
        }

        azimuth = ToAzimuth(northSouth, degrees, minutes, eastWest);
        return true;
    }

    /// <summary>
    /// Converts degrees and minutes plus two direction texts into an angle from 0 to 360, by
    /// quadrant: the angle itself, 180 minus it, 180 plus it, or for any other combination 360
    /// minus it. For 30 degrees 30 minutes the angle is 30.5, giving 30.5, 149.5, 210.5 or 329.5.
    /// </summary>
    private static double ToAzimuth(string northSouth, double degrees, double minutes, string eastWest)
    {
        double angle = degrees + (minutes / 60.0);
        if (northSouth.Equals(StringTable.aHG(), StringComparison.OrdinalIgnoreCase) &&
            eastWest.Equals(StringTable.aHg(), StringComparison.OrdinalIgnoreCase))
        {
            return angle;
        }

        if (northSouth.Equals(StringTable.BBT(), StringComparison.OrdinalIgnoreCase) &&
            eastWest.Equals(StringTable.aHg(), StringComparison.OrdinalIgnoreCase))
        {
            return 180.0 - angle;
        }

        if (northSouth.Equals(StringTable.BBT(), StringComparison.OrdinalIgnoreCase) &&
            eastWest.Equals(StringTable.BBp(), StringComparison.OrdinalIgnoreCase))
        {
            return 180.0 + angle;
        }

        return 360.0 - angle;
    }

    /// <summary>
    /// Returns how far apart two bearings are as lines without direction, from 0 to 90. 350 and 10
    /// give 20, while 10 and 190 give 0 because opposite directions count as the same line.
    /// </summary>
    private static double AngleDifference(double first, double second)
    {
        double difference = Math.Abs(first - second) % 360.0;
        if (difference > 180.0)
        {
            difference = 360.0 - difference;
        }

        return Math.Min(difference, Math.Abs(180.0 - difference));
    }

    /// <summary>
    /// Uses the folder holding the drawing, or its parent when ReportPathBuilder recognises that
    /// folder's name as a reports folder, so a drawing saved there resolves to the same project
    /// folder. A path with no directory part after expansion falls back to the user's Documents
    /// folder, and a folder without a parent is kept as it is.
    /// </summary>
    private static string ResolveProjectFolder(string drawingPath)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(drawingPath));
        if (string.IsNullOrWhiteSpace(folder))
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        if (!ReportPathBuilder.IsReportsFolderName(Path.GetFileName(folder)))
        {
            return folder;
        }

        return Directory.GetParent(folder)?.FullName ?? folder;
    }

    /// <summary>
    /// Strips the first suffix, in list order, that the file name ends with, compared
    /// case-sensitively; when several suffixes match, list order decides which is removed.
    /// Otherwise a StringTable regex is tried and its named group returned. Failing that, the bare
    /// file name is returned, or the group name itself when the file name is blank.
    /// </summary>
    private static string ResolveProjectName(string drawingPath)
    {
        string fileName = Path.GetFileNameWithoutExtension(drawingPath);
        string[] suffixes =
        [
            StringTable.CBr(),
            StringTable.CBS(),
            StringTable.CBs(),
            StringTable.CBT(),
            StringTable.CBt(),
            StringTable.CBU(),
            StringTable.CBu(),
            StringTable.CBV(),
            StringTable.CBv(),
            StringTable.CBW(),
            StringTable.CBw(),
            StringTable.CBX(),
            StringTable.CBx(),
            StringTable.CBY(),
            StringTable.CBy(),
            StringTable.CBZ(),
            StringTable.CBz(),
            StringTable.CbA(),
            StringTable.Cba(),
            StringTable.CbB(),
            StringTable.Cbb(),
            StringTable.CbC(),
            StringTable.Cbc(),
            StringTable.CbD(),
            StringTable.Cbd(),
            StringTable.CbE(),
            StringTable.Cbe(),
            StringTable.CbF(),
            StringTable.Cbf(),
            StringTable.CbG(),
            StringTable.Cbg(),
            StringTable.CbH(),
            StringTable.Cbh(),
            StringTable.CbI(),
            StringTable.Cbi()
        ];

        foreach (string suffix in suffixes)
        {
            if (fileName.EndsWith(suffix, StringComparison.Ordinal))
            {
                return fileName[..^suffix.Length];
            }
        }

        var match = Regex.Match(
            fileName,
            StringTable.CbJ(),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (match.Success)
        {
            return match.Groups[StringTable.btt()].Value;
        }

        return !string.IsNullOrWhiteSpace(fileName) ? fileName : StringTable.btt();
    }

    /// <summary>
    /// Creates the target folder when needed and overwrites any existing file with the indented
    /// JSON.
    /// </summary>
    private static void WriteJson(string path, object value)
    {
        string folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(value, SerializerOptions));
    }

    /// <summary>
    /// Writes a plain-text header with the project name, the precision and the local time in the
    /// current culture's default format. Then one prefixed line follows per adjustment, replacing
    /// any earlier report at the path.
    /// </summary>
    private static void WriteAdjustmentReport(string path, string projectName, int precision, IReadOnlyList<string> adjustments)
    {
        string folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        List<string> lines = new List<string>
        {
            StringTable.Cbj(),
            StringTable.CbK() + DateTime.Now.ToString(),
            StringTable.bcv() + projectName,
            StringTable.Cbk() + precision + StringTable.CbL(),
            StringTable.Cbl(),
            string.Empty,
            StringTable.CbM()
        };

        lines.AddRange(adjustments.Select((string adjustment) => StringTable.LookupString23874() + adjustment));
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// One drawn edge of an overlay polyline. SegmentIndex is the 0-based index of its start
    /// vertex, End is the next vertex (wrapping to the first), and Bearing and Distance are
    /// precomputed from Start to End.
    /// </summary>
    private readonly record struct PolylineSegment(ScPolyline Polyline, int SegmentIndex, ScPoint Start, ScPoint End, double Bearing, double Distance);
}
