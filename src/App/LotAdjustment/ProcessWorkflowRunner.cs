/*
 * Turns surveyed boundary calls (quadrant letters, degrees, minutes and distance between named
 * points) into either a text file of call expressions or CAD geometry, and records each outcome as
 * tags on the sidecar. FormatCalls validates and formats rows for ExportCallsToFile.
 * AddTraverseToDrawing takes a start point from earlier sidecar tags, then TryBuildTraversePoints
 * walks the chain from the monument segment by matching each To name to the next From name.
 * TryGetPlaneDirectionAngle turns bearings into azimuths, and CalculateNextPoint steps from point
 * to point with east as X and north as Y. Bad input data comes back as a failure result, not an
 * exception.
 */
using CadImport;
using Subdivision;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.IO;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;
using System.Globalization;

namespace App.LotAdjustment;

public sealed class ProcessWorkflowRunner
{
    /// <summary>
    /// Sidecar section key under which ApplyTagsPreservingOtherKeys stores every tag set.
    /// </summary>
    public const string WorkflowTitleKey = "OneProcessWorkflowTitleTechDesc";
    /// <summary>
    /// Layer names for the closed boundary polyline and the tie line; both are also written into
    /// the sidecar tags.
    /// </summary>
    public const string BoundaryKind = "ParcelBdry";
    public const string TielineKind = "ParcelTieline";
    /// <summary>
    /// Fallback for both the north and the east coordinate when TryGetStartPoint finds no parseable
    /// value for that axis.
    /// </summary>
    private const double ArbitraryStartNorth = 20000d;

    /// <summary>
    /// Builds one line per row that has every field filled and a bearing that
    /// TryGetPlaneDirectionAngle accepts. Other rows are skipped silently, so the result may be
    /// shorter than the input or empty. The text reuses the trimmed input, not the parsed numbers:
    /// From "1", To "2", N, 45, 30, E, 100.00 gives "1 TO 2: N45°30' E, 100.00".
    /// </summary>
    public IReadOnlyList<string> FormatCalls(IEnumerable<BoundaryCourse> entries)
    {
        var expressions = new List<string>();
        foreach (BoundaryCourse entry in entries)
        {
            string from = (entry.From ?? string.Empty).Trim();
            string to = (entry.To ?? string.Empty).Trim();
            if (from.Length == 0 || to.Length == 0)
            {
                continue;
            }

            // Quadrant letters are upper-cased, so "n" prints as "N".
            string ns = (entry.Ns ?? string.Empty).Trim().ToUpperInvariant();
            string degrees = (entry.Degrees ?? string.Empty).Trim();
            string minutes = (entry.Minutes ?? string.Empty).Trim();
            string ew = (entry.Ew ?? string.Empty).Trim().ToUpperInvariant();
            string distance = (entry.Distance ?? string.Empty).Trim();
            // Minutes must be present here, although the angle parser would read blank minutes as
            // zero.
            if (ns.Length == 0 ||
                degrees.Length == 0 ||
                minutes.Length == 0 ||
                ew.Length == 0 ||
                distance.Length == 0)
            {
                continue;
            }

            // Rejects non-numeric degrees, minutes or distance and any quadrant letters other than
            // N/S and E/W; the computed azimuth and distance are thrown away.
            if (!TryGetPlaneDirectionAngle(entry, out _, out _))
            {
                continue;
            }

            expressions.Add($"{from} TO {to}: {ns}{degrees}°{minutes}' {ew}, {distance}");
        }

        return expressions;
    }

    /// <summary>
    /// Writes the formatted calls one per line and records the path and count in the sidecar. A
    /// blank path or no valid calls returns failure before the file system is touched.
    /// </summary>
    public OneProcessWorkflowTitleTechDescActionResult ExportCallsToFile(
        CadNodSidecarData sidecar,
        IEnumerable<BoundaryCourse> entries,
        string outputPath)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return OneProcessWorkflowTitleTechDescActionResult.Failure("Call expression export path is required.");
        }

        IReadOnlyList<string> expressions = FormatCalls(entries);
        if (expressions.Count == 0)
        {
            return OneProcessWorkflowTitleTechDescActionResult.Failure("No complete call expressions are available to export.");
        }

        // A path without an extension gets .txt, so "out/calls" becomes "out/calls.txt"; an
        // existing extension is kept.
        string fullPath = EnsureTxtPath(Path.GetFullPath(outputPath.Trim()));
        string? directory = Path.GetDirectoryName(fullPath);
        // GetDirectoryName yields null for a root path, which leaves no folder to create.
        if (string.IsNullOrWhiteSpace(directory))
        {
            return OneProcessWorkflowTitleTechDescActionResult.Failure("Call expression export path must include a directory.");
        }

        // Creates any missing parent folders; WriteAllLines then replaces an existing file.
        Directory.CreateDirectory(directory);
        File.WriteAllLines(fullPath, expressions);
        // Tags are written only after the file write returns, so an I/O exception leaves the
        // sidecar untouched by this call.
        ApplyTagsPreservingOtherKeys(
            sidecar,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [CadNodTags.OneProcessWorkflowStatus] = "CallExpressionExportReady",
                [CadNodTags.OneProcessCallExpressionPath] = fullPath,
                [CadNodTags.OneProcessCallExpressionCount] = expressions.Count.ToString(CultureInfo.InvariantCulture),
                [CadNodTags.OneProcessLastAction] = "CallExpressionsExported"
            });
        // On success, reports the expression count and the written path.
        return new OneProcessWorkflowTitleTechDescActionResult(
            true,
            "Call expressions exported: " + fullPath,
            expressions.Count,
            0,
            fullPath,
            false);
    }

    /// <summary>
    /// Draws the boundary as a closed polyline, plus a tie line from the start point when needed,
    /// then records counts and start coordinates in the sidecar. A null drawing or sidecar throws;
    /// every data problem returns a failure result carrying the message from
    /// TryBuildTraversePoints.
    /// </summary>
    public OneProcessWorkflowTitleTechDescActionResult AddTraverseToDrawing(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        IEnumerable<BoundaryCourse> entries)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(sidecar);

        // Only fully blank rows are dropped here. Rows with bad bearings still reach
        // TryBuildTraversePoints, which fails if one of them lies on the chain.
        var callList = EnumerateCallExpressions(entries).ToList();
        if (callList.Count == 0)
        {
            return OneProcessWorkflowTitleTechDescActionResult.Failure("No complete call expressions are available to write.");
        }

        // Coordinates come from earlier workflow tags; usedArbitraryStart reports whether either
        // axis fell back to the constant.
        ScPoint startPoint = TryGetStartPoint(sidecar, out bool usedArbitraryStart);
        if (!TryBuildTraversePoints(callList, startPoint, out ScPoint firstBoundaryPoint, out List<ScPoint> boundaryPoints, out string message))
        {
            return OneProcessWorkflowTitleTechDescActionResult.Failure(message);
        }

        drawing.Layers.Add(new CadLayer(BoundaryKind, ScColors.Yellow, CadDrawing.Continuous, -1));
        drawing.Layers.Add(new CadLayer(TielineKind, ScColors.Green, CadDrawing.Continuous, -1));

        // isClosed makes the polyline return to its first vertex, which is why the chain's final
        // leg back to MONUMENT is not stored as a vertex.
        var writtenEntities = new List<ScEntity>(1)
        {
            new ScPolyline(
                boundaryPoints,
                BoundaryKind,
                ScColors.YellowGreenish,
                CadDrawing.Continuous,
                -1,
                isClosed: true)
        };
        // The tie line joins the start point to the first boundary point. It is skipped when the
        // two coincide within a millionth of a unit, for example when the monument segment has
        // zero distance.
        if (ScPoint.PreciseDistance(startPoint, firstBoundaryPoint) > 0.000001d)
        {
            writtenEntities.Add(new ScLine(
                startPoint,
                firstBoundaryPoint,
                TielineKind,
                ScColors.YellowGreenish,
                CadDrawing.Continuous,
                -1));
        }

        // Entities are added as one undoable step; the returned list, not the requested one,
        // supplies the written count.
        IReadOnlyList<ScEntity> addedEntities = drawing.AddEntitiesWithUndo(writtenEntities, "OneProcessTitleTechDescTags");
        ApplyTagsPreservingOtherKeys(
            sidecar,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [CadNodTags.OneProcessWorkflowStatus] = "TitleTechDescComplete",
                [CadNodTags.OneProcessTitleTechDescCallCount] = callList.Count.ToString(CultureInfo.InvariantCulture),
                [CadNodTags.OneProcessTitleTechDescBoundaryPointCount] = boundaryPoints.Count.ToString(CultureInfo.InvariantCulture),
                [CadNodTags.OneProcessTitleTechDescWrittenCount] = addedEntities.Count.ToString(CultureInfo.InvariantCulture),
                [CadNodTags.OneProcessUsedArbitraryStart] = usedArbitraryStart.ToString(CultureInfo.InvariantCulture),
                [CadNodTags.OneProcessStartX] = startPoint.PreciseX.ToString("R", CultureInfo.InvariantCulture),
                [CadNodTags.OneProcessStartY] = startPoint.PreciseY.ToString("R", CultureInfo.InvariantCulture),
                [CadNodTags.OneProcessLastAction] = "ProcessTitleComplete"
            });
        string resultMessage = "ProcessTitle boundary and TieLine written as one connected AutoCAD PLINE record.";
        if (usedArbitraryStart)
        {
            resultMessage += " No start coordinates were found; an arbitrary start point was used.";
        }

        // Returns the call count, the added-entity count and the fallback flag together with the
        // message.
        return new OneProcessWorkflowTitleTechDescActionResult(
            true,
            resultMessage,
            callList.Count,
            addedEntities.Count,
            null,
            usedArbitraryStart);
    }

    /// <summary>
    /// Walks the named chain and returns its vertices. The monument segment (From equal to
    /// ProcessTitleWriter.FirstSegmentFrom, To MONUMENT) sets the first vertex from startPoint.
    /// Each later step takes the first pending row whose From matches the current name, ignoring
    /// case and surrounding spaces. Example: monument leg, MONUMENT→A, A→B, B→MONUMENT yields the
    /// vertices [monument point, A, B]. Fails with a message when there is no monument, no other
    /// rows, a broken link, bad bearing data or fewer than two vertices.
    /// </summary>
    public bool TryBuildTraversePoints(
        IReadOnlyList<BoundaryCourse> entries,
        ScPoint startPoint,
        out ScPoint firstBoundaryPoint,
        out List<ScPoint> boundaryPoints,
        out string message)
    {
        firstBoundaryPoint = default;
        boundaryPoints = new List<ScPoint>();
        message = string.Empty;

        if (entries.Count == 0)
        {
            message = "No complete call expressions are available to write.";
            return false;
        }

        // Only the first matching monument row is used; any others are left out of pending below.
        BoundaryCourse? first = entries.FirstOrDefault(IsMonument);
        if (first is null)
        {
            message = "No MONUMENT boundary segment was found. Mark a boundary monument before stamping ProcessTitle.";
            return false;
        }

        if (!TryGetPlaneDirectionAngle(first, out double firstAngle, out double firstDistance))
        {
            message = "First boundary segment has invalid direction or distance data.";
            return false;
        }

        firstBoundaryPoint = CalculateNextPoint(startPoint, firstAngle, firstDistance);
        boundaryPoints.Add(firstBoundaryPoint);

        // Rows with a blank From or To cannot be linked, so they are removed before the walk.
        var pending = entries
            .Where(entry => !IsMonument(entry))
            .Where(entry => !string.IsNullOrWhiteSpace(entry.From))
            .Where(entry => !string.IsNullOrWhiteSpace(entry.To))
            .ToList();
        if (pending.Count == 0)
        {
            message = "No non-monument boundary segments are available after the monument start segment.";
            return false;
        }

        // first.To is MONUMENT by IsMonument, so the walk begins with rows whose From is MONUMENT.
        string currentName = NormalizeName(first.To);
        if (string.IsNullOrWhiteSpace(currentName))
        {
            currentName = "MONUMENT";
        }

        ScPoint current = firstBoundaryPoint;
        // Upper bound on passes; each pass either removes one row or returns.
        int guard = pending.Count + 2;
        while (pending.Count > 0 && guard-- > 0)
        {
            BoundaryCourse? next = pending.FirstOrDefault(entry =>
                string.Equals(NormalizeName(entry.From), currentName, StringComparison.OrdinalIgnoreCase));
            if (next is null)
            {
                message = "Could not connect the boundary chain from " + currentName + ". Check From/To names in Call Expression TDE.";
                return false;
            }

            // Removing the row before validation means it is never matched twice. A cycle such as
            // A→B, B→A therefore ends in the "could not connect" failure instead of looping.
            pending.Remove(next);
            if (!TryGetPlaneDirectionAngle(next, out double azimuth, out double distance))
            {
                message = "Boundary segment " + DescribeSegment(next) + " has invalid direction or distance data.";
                return false;
            }

            ScPoint candidate = CalculateNextPoint(current, azimuth, distance);
            string normalizedTo = NormalizeName(next.To);
            // The leg back to MONUMENT is computed but not stored, because the closed polyline
            // already returns to the first vertex.
            if (!string.Equals(normalizedTo, "MONUMENT", StringComparison.OrdinalIgnoreCase))
            {
                boundaryPoints.Add(candidate);
            }

            current = candidate;
            currentName = normalizedTo;
            // Reaching MONUMENT ends the walk; rows still pending are ignored rather than
            // reported.
            if (string.Equals(currentName, "MONUMENT", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
        }

        // The polyline needs the monument vertex plus at least one chain vertex.
        if (boundaryPoints.Count < 2)
        {
            message = "ProcessTitle did not produce enough non-monument boundary points to write a connected ParcelBdry record.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Drops only rows whose From, To and Adjoining are all blank. The sequence is lazy, so the
    /// caller's ToList runs it once.
    /// </summary>
    private static IEnumerable<BoundaryCourse> EnumerateCallExpressions(IEnumerable<BoundaryCourse> entries)
    {
        foreach (BoundaryCourse entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.From) &&
                string.IsNullOrWhiteSpace(entry.To) &&
                string.IsNullOrWhiteSpace(entry.Adjoining))
            {
                continue;
            }

            yield return entry;
        }
    }

    /// <summary>
    /// Merges three sidecar sections in order, with later ones overwriting equal keys regardless of
    /// case. It then reads north and east from a priority list of keys, where the first parseable
    /// value wins. Each axis falls back on its own, so a found east can pair with the arbitrary
    /// north.
    /// </summary>
    private static ScPoint TryGetStartPoint(CadNodSidecarData sidecar, out bool usedArbitraryStart)
    {
        var source = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Merge(source, SidecarStore.CollectStringValues(sidecar, CadNodTags.LastUpstationExchangePoint));
        Merge(source, SidecarStore.CollectStringValues(sidecar, CadNodTags.LastFieldCoordinateNavigationPoint));
        Merge(source, SidecarStore.CollectStringValues(sidecar, CadNodTags.LastAccessChainMappingEdgePoints));
        bool northFound = TryGetNumber(source, out double north, CadNodTags.LastFieldCoordinateNavigationPointNorth, CadNodTags.LastAccessChainMappingEdgePointANorth, CadNodTags.UpstationY);
        bool eastFound = TryGetNumber(source, out double east, CadNodTags.LastFieldCoordinateNavigationPointEast, CadNodTags.LastAccessChainMappingEdgePointAEast, CadNodTags.UpstationX);
        usedArbitraryStart = !northFound || !eastFound;
        if (!northFound)
        {
            north = ArbitraryStartNorth;
        }

        if (!eastFound)
        {
            east = ArbitraryStartNorth;
        }

        return new ScPoint(east, north, 0d);
    }

    /// <summary>
    /// Keys whose text is missing or unparseable are skipped instead of ending the search; value is
    /// 0 on failure.
    /// </summary>
    private static bool TryGetNumber(IReadOnlyDictionary<string, string> values, out double value, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (values.TryGetValue(key, out string? text) && TryParse(text, out value))
            {
                return true;
            }
        }

        value = 0d;
        return false;
    }

    /// <summary>
    /// Builds a fixed set of base tags, including the current UTC time in round-trip format. The
    /// caller's updates are laid over them and win on equal keys regardless of case, and the result
    /// is stored under WorkflowTitleKey.
    /// </summary>
    private static void ApplyTagsPreservingOtherKeys(
        CadNodSidecarData sidecar,
        IReadOnlyDictionary<string, string> updates)
    {
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [CadNodTags.SourceSection] = CadNodTags.LastAccessChainMappingEdgePoints,
            [CadNodTags.Backend] = CadNodTags.BackendSqlite,
            [CadNodTags.Provider] = CadNodTags.ProviderName,
            [CadNodTags.Generated] = CadNodTags.GeneratorName,
            [CadNodTags.BoundaryLayer] = BoundaryKind,
            [CadNodTags.TielineLayer] = TielineKind,
            [CadNodTags.UpdatedUtc] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)
        };
        foreach (KeyValuePair<string, string> entry in updates)
        {
            merged[entry.Key] = entry.Value;
        }

        SidecarStore.StoreValueSet(sidecar, WorkflowTitleKey, merged, true);
    }

    /// <summary>
    /// Turns a quadrant bearing into an azimuth in decimal degrees, measured clockwise from north:
    /// N 45°30' E gives 45.5, S 30°15' E gives 149.75, S 30°15' W gives 210.25 and N 10°00' W gives
    /// 350. Blank minutes count as zero. After trimming, the quadrant letters must be exactly N or
    /// S and E or W. Degrees and distance are used as parsed, with no range limits.
    /// </summary>
    private static bool TryGetPlaneDirectionAngle(BoundaryCourse entry, out double azimuth, out double distance)
    {
        azimuth = 0d;
        distance = 0d;
        if (!TryParse(entry.Degrees, out double degrees) ||
            !TryParse(string.IsNullOrWhiteSpace(entry.Minutes) ? "0" : entry.Minutes, out double minutes) ||
            !TryParse(entry.Distance, out distance))
        {
            return false;
        }

        string ns = (entry.Ns ?? string.Empty).Trim().ToUpperInvariant();
        string ew = (entry.Ew ?? string.Empty).Trim().ToUpperInvariant();
        if ((ns != "N" && ns != "S") || (ew != "E" && ew != "W"))
        {
            return false;
        }

        // Minutes become a fraction of a degree, so 30' adds 0.5.
        double angle = degrees + minutes / 60d;
        switch (ns + ew)
        {
            case "NE":
                azimuth = angle;
                return true;
            case "SE":
                azimuth = 180d - angle;
                return true;
            case "SW":
                azimuth = 180d + angle;
                return true;
            case "NW":
                azimuth = 360d - angle;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Removes every comma first, so "1,234.56" reads as 1234.56; the current culture is tried
    /// before the invariant one.
    /// </summary>
    private static bool TryParse(string? text, out double value)
    {
        string normalized = (text ?? string.Empty).Trim().Replace(",", string.Empty, StringComparison.Ordinal);
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
               double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The sine of the azimuth gives the east offset and the cosine gives the north offset. Azimuth
    /// 90 with distance 100 moves about 100 east and 0 north; azimuth 180 moves 100 south. Z is
    /// always 0.
    /// </summary>
    private static ScPoint CalculateNextPoint(ScPoint origin, double azimuthDegrees, double distance)
    {
        double radians = azimuthDegrees * (Math.PI / 180d);
        double deltaEast = distance * Math.Sin(radians);
        double deltaNorth = distance * Math.Cos(radians);
        return new ScPoint(origin.PreciseX + deltaEast, origin.PreciseY + deltaNorth, 0d);
    }

    /// <summary>
    /// Both names are matched ignoring case and surrounding spaces.
    /// </summary>
    private static bool IsMonument(BoundaryCourse entry)
    {
        return string.Equals((entry.From ?? string.Empty).Trim(), ProcessTitleWriter.FirstSegmentFrom, StringComparison.OrdinalIgnoreCase) &&
               string.Equals((entry.To ?? string.Empty).Trim(), "MONUMENT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trimmed, upper-cased form used for every chain-name comparison.
    /// </summary>
    private static string NormalizeName(string? value)
    {
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Used only in failure messages, for example "A TO B".
    /// </summary>
    private static string DescribeSegment(BoundaryCourse entry)
    {
        return (entry.From ?? string.Empty).Trim() + " TO " + (entry.To ?? string.Empty).Trim();
    }

    /// <summary>
    /// Last write wins, so the order of calls to Merge sets key priority.
    /// </summary>
    private static void Merge(Dictionary<string, string> target, IReadOnlyDictionary<string, string> source)
    {
        foreach (KeyValuePair<string, string> entry in source)
        {
            target[entry.Key] = entry.Value;
        }
    }

    private static string EnsureTxtPath(string path)
    {
        return string.IsNullOrWhiteSpace(Path.GetExtension(path))
            ? Path.ChangeExtension(path, ".txt")
            : path;
    }
}
