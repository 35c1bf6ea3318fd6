/*
 * Runs a read-only consistency check of parcel survey data under one report root. The newest
 * authority sreef archive found there is parsed first. The other report files found there are
 * parsed into the same parcel shape: a lot point list XML, schedule and report sreef archives, and
 * every XML in an attachments folder. Each parser fills ParcelBuilder objects with claimant, area,
 * corners and segments, then freezes them into ReportParcelData. CompareReport matches parcels by
 * normalised lot number and records a ComparisonRow for each differing owner, area, segment
 * bearing, segment distance or corner coordinate, within rounding tolerances. Every exit of
 * RunConsistencyCheck, early failures included, rewrites the text log in the report root.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using GalriNor.App.Services.Survey;

namespace App.LotAdjustment;

/// <summary>
/// Compares survey data between LOT_TREE.sreef, JCulLotPointList.XML, B01.sreef, and generated XML reports.
/// Logs the result to ReportConsistencyLog.txt without writing to any LDC file.
/// </summary>
public sealed class ParcelReportChecker
{
    /// <summary>
    /// Returned unchanged by ResolveReportRoot whenever the caller passes null, empty or
    /// whitespace; it is not passed through Path.GetFullPath.
    /// </summary>
    public const string DefaultLdcDirectory = @"C:\Users\surveyor\Documents\000StandAlone";
    /// <summary>
    /// Besides naming the log, FindSingleSource drops any match with this file name, so the log is
    /// never picked up as a report source.
    /// </summary>
    public const string LogFileName = "ReportConsistencyLog.txt";

    /// <summary>
    /// Number parsing and formatting go through this culture so a decimal point is always '.',
    /// whatever the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Matches one signed decimal number such as "12.5", "-.75" or "3."; TryFindNextNumericLine
    /// takes the last match on a line as the distance.
    /// </summary>
    private static readonly Regex XmlFputRegex = new("[+-]?(?:\\d+(?:\\.\\d*)?|\\.\\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Minutes and seconds can only match the literal "00", so NormalizeXmlBearing always receives
    /// 0 for both. For example "1230000_^0000_0000" backtracks to dms "123", min "00", sec "00",
    /// tail "_".
    /// </summary>
    private static readonly Regex XmlSpottingBearingRegex = new(
        @"(?<dms>[+-]?\d+)(?<min>0{2})(?<sec>0{2})(?<tail>[+-]?\d+|_)\^0{4}_0{4}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// TryParseSreefBearingLine reads only the dms group of this pattern. The optional asterisks
    /// after the digits stay part of that value.
    /// </summary>
    private static readonly Regex XmlCoordinateBearingRegex = new(
        @"(?<dms>[+-]?\d+(?:\*+)?)(?:_[^^]*)?\^_0{4}\((?<distance>[+-]?(?:\d+(?:\.\d*)?|\.\d+))M?\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Success is true only when no mismatch rows were found. Warnings alone never fail a run that
    /// reaches the comparison stage, while each early exit returns Success false with a single
    /// explanatory warning.
    /// </summary>
    public ReportConsistencyResult RunConsistencyCheck(string? reportRoot = null)
    {
        // The log path is derived before the root is checked, so even the missing-root failure has
        // a log destination.
        var resolvedReportRoot = ResolveReportRoot(reportRoot);
        var logPath = Path.Combine(resolvedReportRoot, LogFileName);
        var warnings = new List<string>();

        // WriteLog calls Directory.CreateDirectory on the root, so this failure path creates the
        // missing folder just to hold the log.
        if (!Directory.Exists(resolvedReportRoot))
        {
            var missingReportRootResult = new ReportConsistencyResult(
                false,
                resolvedReportRoot,
                logPath,
                null,
                Array.Empty<ReportSourceFile>(),
                Array.Empty<ComparisonRow>(),
                new[] { $"Report root does not exist: {resolvedReportRoot}" });
            WriteLog(missingReportRootResult);
            return missingReportRootResult;
        }

        // Both names are searched together and the newest last-write time wins, so a newer
        // B01.sreef is chosen over an older LOT_TREE.sreef.
        var sreefPath = FindSingleSource(resolvedReportRoot, new[] { "LOT_TREE.sreef", "B01.sreef" }, recursive: true);
        if (string.IsNullOrWhiteSpace(sreefPath))
        {
            var missingSreefResult = new ReportConsistencyResult(
                false,
                resolvedReportRoot,
                logPath,
                null,
                Array.Empty<ReportSourceFile>(),
                Array.Empty<ComparisonRow>(),
                new[] { $"No LOT_TREE.sreef or B01.sreef found under {resolvedReportRoot}." });
            WriteLog(missingSreefResult);
            return missingSreefResult;
        }

        // A parse failure does not throw here. ParseComparisonSource turns it into an empty parcel
        // list plus a warning, which the zero-parcel check below then reports.
        var authority = ParseComparisonSource(sreefPath, ParcelReportSourceType.Bearing);

        warnings.AddRange(authority.Warnings);

        // Without authority parcels nothing can be compared, so the run stops before any other
        // source is even searched for.
        if (authority.Parcels.Count == 0)
        {
            var authorityWithNoParcelsResult = new ReportConsistencyResult(
                false,
                resolvedReportRoot,
                logPath,
                sreefPath,
                Array.Empty<ReportSourceFile>(),
                Array.Empty<ComparisonRow>(),
                new[] { $"ValidationFailed reason=SREEFAuthorityHasNoParcels source={sreefPath}" }
                    .Concat(warnings)
                    .ToArray());
            WriteLog(authorityWithNoParcelsResult);
            return authorityWithNoParcelsResult;
        }

        var comparedReports = new List<ReportSourceFile>();

        // Candidates are produced lazily, so each file-system search happens as this loop
        // advances. A source that fails to parse is still listed, with zero parcels.
        foreach (var candidate in EnumerateComparisonCandidates(resolvedReportRoot, sreefPath))
        {
            var parsed = ParseComparisonSource(candidate.Path, candidate.SourceType);
            comparedReports.Add(parsed);
            warnings.AddRange(parsed.Warnings);
        }

        // ValidateComparedReports always yields at least two informational lines, so a run that
        // reaches this point always logs a WARNINGS section.
        foreach (var warning in ValidateComparedReports(comparedReports))
        {
            warnings.Add(warning);
        }

        // Rows from all compared reports go into one list, each row carrying its own file path and
        // source type.
        var mismatches = new List<ComparisonRow>();
        foreach (var comparedReport in comparedReports)
        {
            CompareReport(authority, comparedReport, mismatches);
        }

        // Distinct keeps the first occurrence of each warning, comparing text case-insensitively,
        // so repeated parser messages are logged once.
        var result = new ReportConsistencyResult(
            mismatches.Count == 0,
            resolvedReportRoot,
            logPath,
            sreefPath,
            comparedReports,
            mismatches,
            warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList());

        WriteLog(result);
        return result;
    }

    /// <summary>
    /// A path whose last folder is named "0000_100" (any case) is replaced by its parent. For
    /// example "D:\jobs\A\0000_100" resolves to "D:\jobs\A"; a drive root has no parent and stays
    /// as given.
    /// </summary>
    public static string ResolveReportRoot(string? requestedRoot)
    {
        if (!string.IsNullOrWhiteSpace(requestedRoot))
        {
            var full = Path.GetFullPath(requestedRoot);
            return string.Equals(Path.GetFileName(full), "0000_100", StringComparison.OrdinalIgnoreCase)
                ? Directory.GetParent(full)?.FullName ?? full
                : full;
        }

        return DefaultLdcDirectory;
    }

    /// <summary>
    /// Sources are yielded in a fixed order: lot point list, schedule archive, report archive, then
    /// attachment XML files. This fixes the order of the COMPARED SOURCES section and of the
    /// mismatch rows.
    /// </summary>
    private static IEnumerable<ReportSource> EnumerateComparisonCandidates(
        string reportRoot,
        string sreefPath)
    {
        // At most one lot point list is used: the newest match of either name anywhere below the
        // root.
        var lotPointListPath = FindSingleSource(reportRoot, new[] { "JCulLotPointList.XML", "LotPointList.XML" }, recursive: true);
        if (!string.IsNullOrWhiteSpace(lotPointListPath))
        {
            yield return new ReportSource(lotPointListPath, ParcelReportSourceType.Azimuth);
        }

        var blockReportPath = FindSingleSource(reportRoot, new[] { "LOT_SCHEDULE.sreef", "SCHEDULE.sreef" }, recursive: true);
        // The same-path check keeps the authority archive from being compared with itself.
        if (!string.IsNullOrWhiteSpace(blockReportPath) && !IsSamePath(blockReportPath, sreefPath))
        {
            yield return new ReportSource(blockReportPath, ParcelReportSourceType.Deflection);
        }

        // The newest file of these three names is taken, wherever it sits below the root.
        var flaggedReportPath = FindSingleSource(reportRoot, new[] { "LOT_REPORT.sreef", "REPORT.sreef", "C01.sreef" }, recursive: true);
        if (!string.IsNullOrWhiteSpace(flaggedReportPath) && !IsSamePath(flaggedReportPath, sreefPath))
        {
            yield return new ReportSource(flaggedReportPath, ParcelReportSourceType.Interior);
        }

        // Unlike the named sources, attachments are read only from the root's own attachments
        // folder and not from its subfolders. All of its XML files are compared, each one as a
        // separate source.
        var attachmentsDir = Path.Combine(reportRoot, "attachments");
        if (Directory.Exists(attachmentsDir))
        {
            // Sorting by path ignoring case makes the comparison and log order stable between
            // runs.
            foreach (var path in Directory.GetFiles(attachmentsDir, "*.xml", SearchOption.TopDirectoryOnly)
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase))
            {
                yield return new ReportSource(path, ParcelReportSourceType.Exterior);
            }
        }
    }

    /// <summary>
    /// Every file name is searched in turn and all matches are pooled. The pool is ordered newest
    /// last-write time first, with ties broken by path, and the first entry wins. Null is returned
    /// when nothing matches.
    /// </summary>
    private static string? FindSingleSource(string reportRoot, IReadOnlyList<string> fileNames, bool recursive)
    {
        return fileNames
            .SelectMany(fileName => Directory.EnumerateFiles(
                reportRoot,
                fileName,
                recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            .Where(path => !Path.GetFileName(path).Equals(LogFileName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// The enum value picks the parser: Bearing reads the authority sreef, Deflection the schedule,
    /// Interior the flagged report, Azimuth the lot point list and Exterior an attachment XML. IO,
    /// archive, XML and access errors become a ParseFailure warning with no parcels; other
    /// exceptions propagate to the caller.
    /// </summary>
    private static ReportSourceFile ParseComparisonSource(string path, ParcelReportSourceType sourceType)
    {
        try
        {
            return sourceType switch
            {
                ParcelReportSourceType.Bearing => ParseReportSreef(path, sourceType),
                ParcelReportSourceType.Deflection => ParseBlockReport(path, sourceType),
                ParcelReportSourceType.Interior => ParseFlaggedReport(path, sourceType),
                ParcelReportSourceType.Azimuth => ParseJCulLotPointList(path, sourceType),
                ParcelReportSourceType.Exterior => ParseCampXml(path, sourceType),
                _ => new ReportSourceFile(path, sourceType, Array.Empty<ReportParcelData>(), new[] { $"Unsupported source type {sourceType}" })
            };
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or UnauthorizedAccessException)
        {
            return new ReportSourceFile(
                path,
                sourceType,
                Array.Empty<ReportParcelData>(),
                new[] { $"ValidationFailed source={Path.GetFileName(path)} reason=ParseFailure detail={ex.Message}" });
        }
    }

    /// <summary>
    /// Walks the archive's text lines as a state machine. A LOTNO line starts a new parcel after
    /// flushing the previous one, and lines before the first lot are ignored. Later lines fill in
    /// the claimant, segments, corners and area of the current parcel.
    /// </summary>
    private static ReportSourceFile ParseReportSreef(string path, ParcelReportSourceType sourceType)
    {
        var lines = LoadSreefLines(path);
        var parcels = new List<ReportParcelData>();
        var warnings = new List<string>();
        ParcelBuilder? current = null;

        // A builder is added only if its cleaned lot number is not blank, so an empty LOTNO value
        // yields no parcel.
        void Flush()
        {
            if (current != null && !string.IsNullOrWhiteSpace(current.LotNo))
            {
                parcels.Add(current.ToParcelData(path, sourceType));
            }
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // The colon may be ASCII or full-width, and surrounding spaces are ignored.
            var lotMatch = Regex.Match(
                line,
                @"^\s*LOTNO\s*[:：]\s*(?<lot>.+?)\s*$",
                RegexOptions.IgnoreCase);

            if (lotMatch.Success)
            {
                Flush();
                // CleanLotNo strips a leading "Lot" and trailing punctuation, so "LOTNO: Lot 12."
                // stores "12".
                current = new ParcelBuilder(CleanLotNo(lotMatch.Groups["lot"].Value));
                continue;
            }

            // Claimant, bearing, corner and area lines are meaningful only once a lot header has
            // been seen.
            if (current == null)
            {
                continue;
            }

            var claimantMatch = Regex.Match(
                line,
                @"^\s*NAME OF LAND\s*/\s*ADDRESS OF PERSONS CLAIMING THAT LAND RIGHT\s*[:：]\s*(?<owner>.+?)\s*$",
                RegexOptions.IgnoreCase);
            if (claimantMatch.Success)
            {
                // Runs of whitespace in the owner text collapse to single spaces.
                current.Claimant = NormalizeClaimant(claimantMatch.Groups["owner"].Value);
                continue;
            }

            // Any line containing "l1" whose text parses as a bearing is treated as the first
            // boundary leg, from corner 1 to corner 2. This check runs before the corner pattern,
            // so a matching line is never read as a corner line.
            if (line.Contains("l1", StringComparison.OrdinalIgnoreCase) &&
                TryParseSreefBearingLine(line, out var compactBearing))
            {
                var compactDistanceLines = (IReadOnlyList<string>)lines;
                // The distance is the last number on the first of the next four lines that holds
                // any number. It is null when none of them do.
                var compactNextDistance = TryFindNextNumericLine(compactDistanceLines, i + 1, 4);
                // Coordinates are taken only from an "l1=…&l2=…" pair on the same line. Without
                // one, just the segment is recorded.
                var compactCoordMatch = Regex.Match(
                    line,
                    @"l1=(?<northing>[+-]?(?:\d+(?:\.\d*)?|\.\d+))&l2=(?<easting>[+-]?(?:\d+(?:\.\d*)?|\.\d+))");

                if (compactCoordMatch.Success)
                {
                    current.Corners["1"] = new ReportCornerData(
                        "1",
                        ParseInvariantDouble(compactCoordMatch.Groups["northing"].Value),
                        ParseInvariantDouble(compactCoordMatch.Groups["easting"].Value));
                }

                // Segments are matched across reports by key, so this key lines up with the first
                // leg recorded from the START and BEGIN lines of the other sreef parsers.
                current.Segments["1 1-2"] = new ReportSegmentData(
                    "1",
                    "2",
                    compactBearing,
                    compactNextDistance);
                continue;
            }

            // Expects a corner line such as "3-1, l1=100.5, l2=200.25 … / > 3-1 && 4-1 : …". The
            // corner and segment numbers are stored without their "-1" suffix, so "3-1" becomes
            // corner "3".
            var cornerMatch = Regex.Match(
                line,
                @"^\s*(?<corner>\d+)-1\s*,\s*l1\s*=\s*(?<northing>[+-]?(?:\d+(?:\.\d*)?|\.\d+))\s*,\s*l2\s*=\s*(?<easting>[+-]?(?:\d+(?:\.\d*)?|\.\d+)).*?/\s*>>?\s*(?<from>\d+)-1\s*&&\s*(?<to>\d+)-1\s*[:=]\s*(?<bearing>[+-]?\d+\d{4})",
                RegexOptions.IgnoreCase);
            if (cornerMatch.Success)
            {
                var cornerNo = cornerMatch.Groups["corner"].Value;
                var from = cornerMatch.Groups["from"].Value;
                var to = cornerMatch.Groups["to"].Value;

                // A later line for the same corner number overwrites the earlier coordinates.
                current.Corners[cornerNo] = new ReportCornerData(
                    cornerNo,
                    ParseInvariantDouble(cornerMatch.Groups["northing"].Value),
                    ParseInvariantDouble(cornerMatch.Groups["easting"].Value));

                // The segment needs a bearing in the normalised form the compared reports use;
                // bare digits would differ from every one of them.
                if (TryParseSreefBearingLine(cornerMatch.Groups["bearing"].Value, out var normalized))
                {
                    // The key "3-4" matches the keys AddEdgeOrCorner builds from XML point
                    // elements. The distance is looked up in the following lines, as for the
                    // compact form.
                    current.Segments[from + "-" + to] = new ReportSegmentData(
                        from,
                        to,
                        normalized,
                        TryFindNextNumericLine(lines, i + 1, 4));
                }

                continue;
            }

            // Only the leading number after "AREA:" is read; any trailing unit text is ignored.
            var areaMatch = Regex.Match(
                line,
                @"^\s*AREA\s*[:：]\s*(?<area>[+-]?(?:\d+(?:\.\d*)?|\.\d+))",
                RegexOptions.IgnoreCase);
            if (areaMatch.Success)
            {
                current.Area = ParseInvariantDouble(areaMatch.Groups["area"].Value);
            }
        }

        // Without this final flush the last lot in the file would be lost.
        Flush();

        if (parcels.Count == 0)
        {
            warnings.Add($"No parcels parsed from {Path.GetFileName(path)}.");
        }

        return new ReportSourceFile(path, sourceType, parcels, warnings);
    }

    /// <summary>
    /// Follows the same header-driven state machine as ParseReportSreef, with schedule line forms.
    /// Unlike the authority parser, distances come from the same line as the bearing, not from the
    /// lines below it.
    /// </summary>
    private static ReportSourceFile ParseBlockReport(string path, ParcelReportSourceType sourceType)
    {
        var lines = LoadSreefLines(path);
        var parcels = new List<ReportParcelData>();
        ParcelBuilder? current = null;

        void Flush()
        {
            if (current != null && !string.IsNullOrWhiteSpace(current.LotNo))
            {
                parcels.Add(current.ToParcelData(path, sourceType));
            }
        }

        foreach (var line in lines)
        {
            // Accepts "LOT NO", "LOTNO" and "LOT NO." followed by an ASCII or full-width colon.
            var lotMatch = Regex.Match(
                line,
                @"^\s*LOT\s*NO\.?\s*[:：]\s*(?<lot>.+?)\s*$",
                RegexOptions.IgnoreCase);
            if (lotMatch.Success)
            {
                Flush();
                current = new ParcelBuilder(CleanLotNo(lotMatch.Groups["lot"].Value));
                continue;
            }

            if (current == null)
            {
                continue;
            }

            var claimantMatch = Regex.Match(
                line,
                @"^\s*CLAIMANT\s*[:：]\s*(?<claimant>.+?)\s*$",
                RegexOptions.IgnoreCase);
            if (claimantMatch.Success)
            {
                current.Claimant = NormalizeClaimant(claimantMatch.Groups["claimant"].Value);
                continue;
            }

            // For example "START: <bearing> 12.34". If the bearing token does not parse, the line
            // falls through to the segment and area checks.
            var startMatch = Regex.Match(
                line,
                @"^\s*START\s*[:=]\s*(?<bearing>\S+)\s+(?<distance>[+-]?(?:\d+(?:\.\d*)?|\.\d+))",
                RegexOptions.IgnoreCase);
            if (startMatch.Success &&
                TryParseSreefBearingLine(startMatch.Groups["bearing"].Value, out var startBearing))
            {
                current.Segments["1 1-2"] = new ReportSegmentData(
                    "1",
                    "2",
                    startBearing,
                    ParseInvariantDouble(startMatch.Groups["distance"].Value));
                continue;
            }

            // For example "2 - 3 = <bearing> 45.67" stores key "2-3" with distance 45.67.
            var segmentMatch = Regex.Match(
                line,
                @"^\s*(?<from>\d+)\s*-\s*(?<to>\d+)\s*[:=]\s*(?<bearing>\S+)\s+(?<distance>[+-]?(?:\d+(?:\.\d*)?|\.\d+))",
                RegexOptions.IgnoreCase);
            if (segmentMatch.Success &&
                TryParseSreefBearingLine(segmentMatch.Groups["bearing"].Value, out var bearing))
            {
                var from = segmentMatch.Groups["from"].Value;
                var to = segmentMatch.Groups["to"].Value;
                current.Segments[from + "-" + to] = new ReportSegmentData(
                    from,
                    to,
                    bearing,
                    ParseInvariantDouble(segmentMatch.Groups["distance"].Value));
                continue;
            }

            // Here the area may follow ':' or '=', but the full-width colon is not accepted.
            var areaMatch = Regex.Match(
                line,
                @"^\s*AREA\s*[:=]\s*(?<area>[+-]?(?:\d+(?:\.\d*)?|\.\d+))",
                RegexOptions.IgnoreCase);
            if (areaMatch.Success)
            {
                current.Area = ParseInvariantDouble(areaMatch.Groups["area"].Value);
            }
        }

        Flush();

        // The only warning this parser gives is the no-parcels message.
        return new ReportSourceFile(path, sourceType, parcels, parcels.Count == 0
            ? new[] { $"No parcels parsed from {Path.GetFileName(path)}." }
            : Array.Empty<string>());
    }

    /// <summary>
    /// Flagged reports carry no claimant label: the first non-blank line after each LOT header is
    /// taken as the claimant, whatever it contains.
    /// </summary>
    private static ReportSourceFile ParseFlaggedReport(string path, ParcelReportSourceType sourceType)
    {
        var lines = LoadSreefLines(path);
        var parcels = new List<ReportParcelData>();
        ParcelBuilder? current = null;
        // Set by each LOT header and cleared by the first non-blank line after it.
        var awaitingClaimant = false;

        void Flush()
        {
            if (current != null && !string.IsNullOrWhiteSpace(current.LotNo))
            {
                parcels.Add(current.ToParcelData(path, sourceType));
            }
        }

        foreach (var line in lines)
        {
            var lotMatch = Regex.Match(
                line,
                @"^\s*LOT\s*[:：]\s*(?<lot>.+?)\s*$",
                RegexOptions.IgnoreCase);
            if (lotMatch.Success)
            {
                Flush();
                current = new ParcelBuilder(CleanLotNo(lotMatch.Groups["lot"].Value));
                awaitingClaimant = true;
                continue;
            }

            if (current == null)
            {
                continue;
            }

            // While this flag is set, even a BEGIN or AREA line would be consumed as the claimant
            // and would never be parsed as data.
            if (awaitingClaimant && !string.IsNullOrWhiteSpace(line))
            {
                current.Claimant = NormalizeClaimant(line);
                awaitingClaimant = false;
                continue;
            }

            // For example "BEGIN <bearing> 12.34" records the first leg under the same key as the
            // other sreef parsers.
            var startMatch = Regex.Match(
                line,
                @"^\s*BEGIN\s+(?<bearing>\S+)\s+(?<distance>[+-]?(?:\d+(?:\.\d*)?|\.\d+))",
                RegexOptions.IgnoreCase);
            if (startMatch.Success &&
                TryParseSreefBearingLine(startMatch.Groups["bearing"].Value, out var startBearing))
            {
                current.Segments["1 1-2"] = new ReportSegmentData(
                    "1",
                    "2",
                    startBearing,
                    ParseInvariantDouble(startMatch.Groups["distance"].Value));
                continue;
            }

            // For example "2 TO 3 <bearing> 45.67" stores key "2-3".
            var segmentMatch = Regex.Match(
                line,
                @"^\s*(?<from>\d+)\s+TO\s+(?<to>\d+)\s+(?<bearing>\S+)\s+(?<distance>[+-]?(?:\d+(?:\.\d*)?|\.\d+))",
                RegexOptions.IgnoreCase);
            if (segmentMatch.Success &&
                TryParseSreefBearingLine(segmentMatch.Groups["bearing"].Value, out var bearing))
            {
                var from = segmentMatch.Groups["from"].Value;
                var to = segmentMatch.Groups["to"].Value;
                current.Segments[from + "-" + to] = new ReportSegmentData(
                    from,
                    to,
                    bearing,
                    ParseInvariantDouble(segmentMatch.Groups["distance"].Value));
                continue;
            }

            // Matches "AREA 123.4" or "TOTAL AREA 123.4". The keyword is followed by whitespace
            // rather than a colon.
            var areaMatch = Regex.Match(
                line,
                @"^\s*(?:TOTAL\s+)?AREA\s+(?<area>[+-]?(?:\d+(?:\.\d*)?|\.\d+))",
                RegexOptions.IgnoreCase);
            if (areaMatch.Success)
            {
                current.Area = ParseInvariantDouble(areaMatch.Groups["area"].Value);
            }
        }

        Flush();

        return new ReportSourceFile(path, sourceType, parcels, parcels.Count == 0
            ? new[] { $"No parcels parsed from {Path.GetFileName(path)}." }
            : Array.Empty<string>());
    }

    /// <summary>
    /// Makes two passes over the document, and the two sets of data meet in builders keyed by
    /// cleaned PID, ignoring case. Lot elements supply the claimant and area, and point elements
    /// supply segments and corners. A PID seen only on points still yields a parcel, with a blank
    /// claimant and no area.
    /// </summary>
    private static ReportSourceFile ParseJCulLotPointList(string path, ParcelReportSourceType sourceType)
    {
        var doc = XDocument.Load(path);
        var parcelsByLot = new Dictionary<string, ParcelBuilder>(StringComparer.OrdinalIgnoreCase);

        // Only elements whose name ends in CAMP, or is CORNERPOINTLIST, and that have a direct PID
        // child count as lot elements.
        foreach (var lotElement in doc.Descendants().Where(IsCampLikeElement))
        {
            var lotNo = CleanLotNo(GetChildByLocalName(lotElement, "PID"));
            if (string.IsNullOrWhiteSpace(lotNo))
            {
                continue;
            }

            var builder = GetOrCreateParcelBuilder(parcelsByLot, lotNo);
            // The first non-blank owner seen for a PID is kept. Later lot elements with the same
            // PID cannot overwrite it.
            builder.Claimant = FirstNonEmpty(builder.Claimant, NormalizeClaimant(GetChildByLocalName(lotElement, "OWNER_NAME")));

            // An unparsable area leaves any earlier value; a later parsable one replaces it.
            if (TryParseInvariantDouble(GetChildByLocalName(lotElement, "Area"), out var area))
            {
                builder.Area = area;
            }
        }

        // Children such as NEXT_POINT also end in "POINT" but have no PID child, so the blank-lot
        // check below skips them.
        foreach (var pointElement in doc.Descendants().Where(element => element.Name.LocalName.EndsWith("POINT", StringComparison.OrdinalIgnoreCase))) {
            var lotNo = CleanLotNo(GetChildByLocalName(pointElement, "PID"));
            if (string.IsNullOrWhiteSpace(lotNo)) {
                continue;
            }

            var builder = GetOrCreateParcelBuilder(parcelsByLot, lotNo);
            // Degrees, minutes, seconds and quadrant come from separate child elements and are
            // joined by NormalizeXmlBearing.
            AddEdgeOrCorner(
                builder,
                pointElement,
                "POINT",
                "NEXT_POINT",
                "BEARING",
                "MINUTE",
                "SECOND",
                "QUADRANT",
                "SegmentDistance",
                "Northing",
                "Easting");
        }

        var parcels = parcelsByLot.Values
            .Select(builder => builder.ToParcelData(path, sourceType))
            .ToList();

        return new ReportSourceFile(path, sourceType, parcels, parcels.Count == 0
            ? new[] { $"No parcels parsed from {Path.GetFileName(path)}." }
            : Array.Empty<string>());
    }

    /// <summary>
    /// Each attachment XML yields at most one parcel. Its lot number comes from the campno child of
    /// the first CORNERPOINTLIST element or, failing that, from the file name.
    /// </summary>
    private static ReportSourceFile ParseCampXml(string path, ParcelReportSourceType sourceType)
    {
        var doc = XDocument.Load(path);
        var campElement = doc.Descendants()
            .FirstOrDefault(element => element.Name.LocalName.Equals("CORNERPOINTLIST", StringComparison.OrdinalIgnoreCase));
        var campNo = CleanLotNo(campElement == null ? string.Empty : GetChildByLocalName(campElement, "campno"));
        if (string.IsNullOrWhiteSpace(campNo))
        {
            // Uses the last '_'-separated part of the file name, so "site_B_17.xml" gives lot
            // "17"; a name without '_' is used whole.
            campNo = CleanLotNo(Path.GetFileNameWithoutExtension(path).Split('_', StringSplitOptions.None).LastOrDefault() ?? string.Empty);
        }

        // A blank lot number is allowed at this point; the parcel is discarded after the points
        // are read.
        var parcel = new ParcelBuilder(campNo);
        if (campElement != null && TryParseInvariantDouble(GetChildByLocalName(campElement, "Area"), out var area))
        {
            parcel.Area = area;
        }

        // Every POINT element anywhere in the document belongs to this one parcel. FPUTXML
        // supplies degrees, FBACKBEARING seconds and SUFFIX the quadrant, while REFX is read as
        // northing and REFY as easting.
        foreach (var pointElement in doc.Descendants().Where(element => element.Name.LocalName.Equals("POINT", StringComparison.OrdinalIgnoreCase)))
        {
            AddEdgeOrCorner(
                parcel,
                pointElement,
                "NO",
                "NEXTNO",
                "FPUTXML",
                "MINUTE",
                "FBACKBEARING",
                "SUFFIX",
                "SegmentDistance",
                "REFX",
                "REFY");
        }

        var parcelData = parcel.ToParcelData(path, sourceType);
        // A blank lot would never match the authority, so the file is reported as having no
        // parcels instead.
        var hasLot = !string.IsNullOrWhiteSpace(parcelData.LotNo);
        var parcels = hasLot ? new[] { parcelData } : Array.Empty<ReportParcelData>();
        return new ReportSourceFile(path, sourceType, parcels, hasLot
            ? Array.Empty<string>()
            : new[] { $"No parcels parsed from {Path.GetFileName(path)}." });
    }

    /// <summary>
    /// A sreef file is opened as a zip archive, and only its "c.xml" entry is read. A missing entry
    /// gives an empty array, which the callers report as no parcels parsed.
    /// </summary>
    private static string[] LoadSreefLines(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry("c.xml");
        if (entry == null)
        {
            return Array.Empty<string>();
        }

        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        // Line and Ln elements are matched only in this namespace, so elements in any other
        // namespace are ignored.
        XNamespace sreef = "http://easysurvey.spatialnet.com.au/Sreef";
        // Each Line's Ln texts are joined in document order, then "-_" acts as a line break. For
        // example "A-_B" yields the two lines "A" and "B".
        var lines = doc.Descendants(sreef + "Line")
            .Select(element => string.Concat(
                element.Descendants(sreef + "Ln")
                    .Select(node => node.Value)))
            .SelectMany(value => value.Replace("-_", "\n").Split('\n'))
            .ToArray();
        return lines;
    }

    private static double? TryFindNextNumericLine(IReadOnlyList<string> lines, int startInclusive, int lookAhead)
    {
        for (var i = startInclusive; i < lines.Count && i < startInclusive + lookAhead; i++)
        {
            var matches = XmlFputRegex.Matches(lines[i]);
            if (matches.Count > 0)
            {
                return ParseInvariantDouble(matches[^1].Value);
            }
        }

        return null;
    }

    /// <summary>
    /// Tries the zero-minute form first, then the coordinate form. On failure it returns false with
    /// an empty string, so callers skip the line or leave the segment unrecorded.
    /// </summary>
    private static bool TryParseSreefBearingLine(string line, out string normalized)
    {
        // A look-alike caret character is turned into ASCII '^' so the first pattern can match it.
        var ascii = line.Replace("̂", "^", StringComparison.Ordinal);
        var spottingMatch = XmlSpottingBearingRegex.Match(ascii);
        if (spottingMatch.Success)
        {
            normalized = NormalizeXmlBearing(
                spottingMatch.Groups["dms"].Value,
                spottingMatch.Groups["min"].Value,
                spottingMatch.Groups["sec"].Value,
                spottingMatch.Groups["tail"].Value);
            return true;
        }

        // This pattern runs on the original line, so the caret replacement above does not apply to
        // it.
        var coordinateMatch = XmlCoordinateBearingRegex.Match(line);
        if (coordinateMatch.Success)
        {
            // For example dms "123**" becomes "[N/A]123**"; this text is then compared with other
            // bearings as a plain string.
            normalized = "[N/A]" + coordinateMatch.Groups["dms"].Value.ToUpperInvariant();
            return true;
        }

        normalized = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns empty if any part is blank; otherwise "DMS^MM^SS^SUFFIX" with the degrees and suffix
    /// uppercased. For example ("123", "5", "7", "ne") gives "123^05^07^NE".
    /// </summary>
    private static string NormalizeXmlBearing(string dms, string minutesPart, string secondsPart, string fallbackPart)
    {
        if (string.IsNullOrWhiteSpace(dms) || string.IsNullOrWhiteSpace(minutesPart) || string.IsNullOrWhiteSpace(secondsPart) || string.IsNullOrWhiteSpace(fallbackPart))
        {
            return string.Empty;
        }

        // Non-numeric minutes or seconds become 0. The "00" format pads values but never truncates
        // them, so 123 stays "123".
        var minutesValue = int.TryParse(minutesPart, NumberStyles.Integer, Invariant, out var parsedMinutes) ? parsedMinutes : 0;
        var secondsValue = int.TryParse(secondsPart, NumberStyles.Integer, Invariant, out var parsedSeconds) ? parsedSeconds : 0;

        return $"{dms.Trim().ToUpperInvariant()}^{minutesValue:00}^{secondsValue:00}^{fallbackPart.Trim().ToUpperInvariant()}";
    }

    /// <summary>
    /// "START" on either side maps to corner 1, so ("START", "2") gives "1-2" and (" 3 ", "4")
    /// gives "3-4".
    /// </summary>
    private static string NormalizeSegmentKey(string left, string right)
    {
        var from = left.Trim().Equals("START", StringComparison.OrdinalIgnoreCase) ? "1" : left.Trim();
        var to = right.Trim().Equals("START", StringComparison.OrdinalIgnoreCase) ? "1" : right.Trim();
        return from + "-" + to;
    }

    /// <summary>
    /// Only direct children are searched, by local name ignoring namespace and case. The trimmed
    /// Value includes all descendant text, and a missing child gives an empty string.
    /// </summary>
    private static string GetChildByLocalName(XElement element, string localName)
    {
        var match = element.Elements()
            .FirstOrDefault(child => child.Name.LocalName.Equals(localName, StringComparison.OrdinalIgnoreCase));
        return match?.Value.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Commas are removed before parsing, so "1,234.5" reads as 1234.5. A null value is treated as
    /// empty and fails.
    /// </summary>
    private static bool TryParseInvariantDouble(string value, out double result)
    {
        return double.TryParse(
            (value ?? string.Empty).Replace(",", string.Empty, StringComparison.Ordinal),
            NumberStyles.Float | NumberStyles.AllowThousands,
            Invariant,
            out result);
    }

    /// <summary>
    /// Throws FormatException on non-numeric text. The callers pass text already matched by a
    /// numeric pattern, or a captured lot-line number.
    /// </summary>
    private static double ParseInvariantDouble(string value)
    {
        return double.Parse(
            value.Replace(",", string.Empty, StringComparison.Ordinal),
            NumberStyles.Float | NumberStyles.AllowThousands,
            Invariant);
    }

    /// <summary>
    /// Collapses whitespace, removes "LOTNO:" and "LOTNO" anywhere in the text, removes a leading
    /// "Lot", then trims spaces, colons, periods and commas from both ends. For example "Lot 12."
    /// gives "12".
    /// </summary>
    private static string CleanLotNo(string value)
    {
        return Regex.Replace(NormalizeClaimant(value).Replace("LOTNO:", string.Empty, StringComparison.OrdinalIgnoreCase).Replace("LOTNO", string.Empty, StringComparison.OrdinalIgnoreCase), @"^Lot\s*", string.Empty, RegexOptions.IgnoreCase).Trim(' ', ':', '.', ',');
    }

    private static string NormalizeComparedLotNo(string value)
    {
        // Cleaning a second time catches a "Lot" that reached the front only after the first pass.
        // For example "LOTNO: Lot 12" first becomes "Lot 12" and then "12".
        return Regex.Replace(CleanLotNo(value).ToUpperInvariant(), @"^LOT\s*", string.Empty);
    }

    private static string NormalizeClaimant(string? value)
    {
        // Null becomes empty; tabs, newlines and space runs collapse to a single space.
        return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
    }

    private static bool IsSamePath(string left, string right)
    {
        // Both paths are made full first, so relative and absolute spellings of one file compare
        // equal, ignoring case.
        return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeDistance(double value, int decimals)
    {
        // The decimals are clamped to 0–10. For example (12.3456, 2) gives "12.35" and (123.4, 0)
        // gives "123".
        return value.ToString("F" + Math.Clamp(decimals, 0, 10).ToString(), Invariant);
    }

    private static string NormalizeCoordinate(ReportCornerData corner)
    {
        // Used only for CornerPresent rows, to show the authority coordinates at two decimals.
        return $"N={corner.Northing:0.00} E={corner.Easting:0.00}";
    }

    private static string NormalizeSegment(ReportSegmentData segment)
    {
        // For example bearing "123^05^07^NE" with distance 12.5 gives "123^05^07^NE^12.50"; a null
        // distance leaves nothing after the last '^'.
        return $"{segment.Bearing}^{segment.Distance?.ToString("0.00", Invariant)}";
    }

    /// <summary>
    /// Adds a warning for each of the four compared source types with no parsed report, then two
    /// fixed notes.
    /// </summary>
    private static IEnumerable<string> ValidateComparedReports(IReadOnlyList<ReportSourceFile> comparedReports)
    {
        if (!comparedReports.Any(report => report.SourceType == ParcelReportSourceType.Azimuth))
        {
            yield return "No lot point list was found for comparison.";
        }

        if (!comparedReports.Any(report => report.SourceType == ParcelReportSourceType.Deflection))
        {
            yield return "No block report was found for comparison.";
        }

        if (!comparedReports.Any(report => report.SourceType == ParcelReportSourceType.Interior))
        {
            yield return "No flagged report was found for comparison.";
        }

        if (!comparedReports.Any(report => report.SourceType == ParcelReportSourceType.Exterior))
        {
            yield return "No attachment XML report was found for comparison.";
        }

        // These two notes are yielded on every call, whatever sources were found.
        yield return "MapXml consistency checks are skipped because MAP data is not an independent source of truth for this validator.";
        yield return "No LDC file is written by this validator.";
    }

    /// <summary>
    /// Only what the authority holds is checked. Compared lots missing from the authority are
    /// reported, but authority lots absent from the compared report, and extra segments or corners
    /// in it, are not.
    /// </summary>
    private static void CompareReport(
        ReportSourceFile authority,
        ReportSourceFile comparedReport,
        List<ComparisonRow> mismatches)
    {
        // The index is rebuilt for each compared report. When two authority parcels normalise to
        // the same lot number, only the first is used.
        var authorityByLot = authority.Parcels
            .GroupBy(parcel => NormalizeComparedLotNo(parcel.LotNo), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var comparedParcel in comparedReport.Parcels)
        {
            var normalizedLotNo = NormalizeComparedLotNo(comparedParcel.LotNo);

            if (!authorityByLot.TryGetValue(normalizedLotNo, out var authorityParcel))
            {
                // In this row the authority value column holds the text "Missing in authority",
                // and the compared value column holds the lot number.
                mismatches.Add(new ComparisonRow(
                    comparedReport.FilePath,
                    comparedReport.SourceType,
                    comparedParcel.LotNo,
                    string.Empty,
                    "LOT",
                    "Missing in authority",
                    comparedParcel.LotNo,
                    string.Empty));
                continue;
            }

            // Both values are compared only after NormalizeForComparison, and nothing is reported
            // when either is blank.
            CompareString(comparedReport, authorityParcel, comparedParcel, "OWNER_NAME", authorityParcel.Claimant, comparedParcel.Claimant, mismatches);
            // With 0 decimals the tolerance is 0.5, so 100.2 against 100.6 (a difference of 0.4)
            // passes.
            CompareNumeric(comparedReport, authorityParcel, comparedParcel, string.Empty, "Area", authorityParcel.Area, comparedParcel.Area, 0, mismatches);

            foreach (var segment in authorityParcel.SegmentsByKey)
            {
                // Keys must match exactly, ignoring case, so a leg keyed "1-2" in one report does
                // not match "1 1-2" in another.
                if (!comparedParcel.SegmentsByKey.TryGetValue(segment.Key, out var comparedSegment))
                {
                    mismatches.Add(new ComparisonRow(
                        comparedReport.FilePath,
                        comparedReport.SourceType,
                        comparedParcel.LotNo,
                        segment.Key,
                        "SegmentPresent",
                        NormalizeSegment(segment.Value),
                        "Missing",
                        string.Empty));
                    continue;
                }

                // Bearings are compared as whole strings ignoring case, with no numeric tolerance.
                if (!string.Equals(segment.Value.Bearing, comparedSegment.Bearing, StringComparison.OrdinalIgnoreCase))
                {
                    mismatches.Add(new ComparisonRow(
                        comparedReport.FilePath,
                        comparedReport.SourceType,
                        comparedParcel.LotNo,
                        segment.Key,
                        "Bearing",
                        segment.Value.Bearing,
                        comparedSegment.Bearing,
                        string.Empty));
                }

                // Two decimals give a tolerance of 0.005 m. A null distance on either side skips
                // the check.
                CompareNumeric(comparedReport, authorityParcel, comparedParcel, segment.Key, "SegmentDistance", segment.Value.Distance, comparedSegment.Distance, 2, mismatches);
            }

            foreach (var corner in authorityParcel.CornersByNumber)
            {
                // When the compared parcel has no corners at all, no corner rows are produced, so
                // a report without coordinates raises no CornerPresent rows.
                if (comparedParcel.Corners.Count == 0)
                {
                    continue;
                }

                if (!comparedParcel.CornersByNumber.TryGetValue(corner.Key, out var comparedCorner))
                {
                    mismatches.Add(new ComparisonRow(
                        comparedReport.FilePath,
                        comparedReport.SourceType,
                        comparedParcel.LotNo,
                        corner.Key,
                        "CornerPresent",
                        NormalizeCoordinate(corner.Value),
                        "Missing",
                        string.Empty));
                    continue;
                }

                // Each coordinate uses the same 0.005 tolerance, and northing and easting are
                // reported in separate rows.
                CompareNumeric(comparedReport, authorityParcel, comparedParcel, corner.Key, "Northing", corner.Value.Northing, comparedCorner.Northing, 2, mismatches);
                CompareNumeric(comparedReport, authorityParcel, comparedParcel, corner.Key, "Easting", corner.Value.Easting, comparedCorner.Easting, 2, mismatches);
            }
        }
    }

    /// <summary>
    /// Case, punctuation and spaces are ignored by keeping only A–Z and 0–9, so "Smith, J." equals
    /// "SMITH J". Letters outside A–Z are dropped as well, so names differing only in such letters
    /// compare equal. The row records the original, unnormalised values.
    /// </summary>
    private static void CompareString(
        ReportSourceFile comparedReport,
        ReportParcelData authorityParcel,
        ReportParcelData comparedParcel,
        string fieldName,
        string? authorityValue,
        string? comparedValue,
        List<ComparisonRow> mismatches)
    {
        if (string.IsNullOrWhiteSpace(authorityValue) || string.IsNullOrWhiteSpace(comparedValue))
        {
            return;
        }

        var normalizedAuthority = NormalizeForComparison(authorityValue);
        var normalizedCompared = NormalizeForComparison(comparedValue);
        if (!normalizedAuthority.Equals(normalizedCompared, StringComparison.OrdinalIgnoreCase))
        {
            mismatches.Add(new ComparisonRow(
                comparedReport.FilePath,
                comparedReport.SourceType,
                comparedParcel.LotNo,
                string.Empty,
                fieldName,
                authorityValue,
                comparedValue,
                string.Empty));
        }
    }

    /// <summary>
    /// The tolerance is half a unit in the last kept decimal. For example, with 2 decimals the
    /// tolerance is 0.005, and 12.340 against 12.346 is reported as "12.34", "12.35" with
    /// difference "0.006". The difference is compared minus authority. A null on either side skips
    /// the check.
    /// </summary>
    private static void CompareNumeric(
        ReportSourceFile comparedReport,
        ReportParcelData authorityParcel,
        ReportParcelData comparedParcel,
        string segmentOrCorner,
        string fieldName,
        double? authorityValue,
        double? comparedValue,
        int decimals,
        List<ComparisonRow> mismatches)
    {
        if (!authorityValue.HasValue || !comparedValue.HasValue)
        {
            return;
        }

        var epsilon = 0.5 * Math.Pow(10, -Math.Clamp(decimals, 0, 10));
        var delta = comparedValue.Value - authorityValue.Value;
        if (Math.Abs(delta) > epsilon)
        {
            mismatches.Add(new ComparisonRow(
                comparedReport.FilePath,
                comparedReport.SourceType,
                comparedParcel.LotNo,
                segmentOrCorner,
                fieldName,
                NormalizeDistance(authorityValue.Value, decimals),
                NormalizeDistance(comparedValue.Value, decimals),
                delta.ToString("0.000", Invariant)));
        }
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Besides the name test, the element must have a direct PID child, so CORNERPOINTLIST elements
    /// without one are ignored.
    /// </summary>
    private static bool IsCampLikeElement(XElement element)
    {
        var name = element.Name.LocalName;
        if (!name.EndsWith("CAMP", StringComparison.OrdinalIgnoreCase) &&
            !name.Equals("CORNERPOINTLIST", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return element.Elements().Any(child => child.Name.LocalName.Equals("PID", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Nothing at all is recorded unless both corner numbers are present. The segment key goes
    /// through NormalizeSegmentKey, but the corner key and the from/to fields keep the raw text.
    /// The bearing is empty if any of its parts is blank.
    /// </summary>
    private static void AddEdgeOrCorner(
        ParcelBuilder builder,
        XElement element,
        string fromCornerElement,
        string toCornerElement,
        string degreesElement,
        string minutesElement,
        string secondsElement,
        string suffixElement,
        string distanceElement,
        string northingElement,
        string eastingElement)
    {
        var cornerNo = GetChildByLocalName(element, fromCornerElement);
        var nextCorner = GetChildByLocalName(element, toCornerElement);
        if (string.IsNullOrWhiteSpace(cornerNo) || string.IsNullOrWhiteSpace(nextCorner))
        {
            return;
        }

        var segmentKey = NormalizeSegmentKey(cornerNo, nextCorner);
        var normalized = NormalizeXmlBearing(
            GetChildByLocalName(element, degreesElement),
            GetChildByLocalName(element, minutesElement),
            GetChildByLocalName(element, secondsElement),
            GetChildByLocalName(element, suffixElement));
        double? distance = TryParseInvariantDouble(GetChildByLocalName(element, distanceElement), out var parsedDistance)
            ? parsedDistance
            : null;

        // A corner is stored only when both coordinates parse; otherwise only the segment is
        // recorded.
        if (TryParseInvariantDouble(GetChildByLocalName(element, northingElement), out var northing) &&
            TryParseInvariantDouble(GetChildByLocalName(element, eastingElement), out var easting))
        {
            builder.Corners[cornerNo] = new ReportCornerData(cornerNo, northing, easting);
        }

        // A later element with the same key overwrites the earlier segment.
        builder.Segments[segmentKey] = new ReportSegmentData(cornerNo, nextCorner, normalized, distance);
    }

    private static string NormalizeForComparison(string value)
    {
        return Regex.Replace((value ?? string.Empty).ToUpperInvariant(), @"[^A-Z0-9]", string.Empty);
    }

    /// <summary>
    /// A mutable accumulator for one lot while its source is parsed. Corner and segment keys ignore
    /// case, and a repeated key replaces the earlier entry.
    /// </summary>
    private sealed class ParcelBuilder
    {
        private readonly string _lotNo;

        public ParcelBuilder(string lotNo)
        {
            _lotNo = lotNo;
        }

        public string LotNo => _lotNo;
        public string Claimant { get; set; } = string.Empty;
        public double? Area { get; set; }

        public Dictionary<string, ReportCornerData> Corners { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ReportSegmentData> Segments { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Corners are sorted by numeric corner number, and segments by numeric start corner, then
        /// by end corner as text. Non-numeric numbers sort last, so "9" comes before "10" and "A"
        /// goes to the end.
        /// </summary>
        public ReportParcelData ToParcelData(string filePath, ParcelReportSourceType sourceType)
        {
            return new ReportParcelData(
                filePath,
                sourceType,
                LotNo,
                Claimant,
                Area,
                Corners.Values.OrderBy(corner => int.TryParse(corner.CornerNo, out var parsed) ? parsed : int.MaxValue).ToList(),
                Segments.Values.OrderBy(segment => int.TryParse(segment.FromCorner, out var parsed) ? parsed : int.MaxValue).ThenBy(segment => segment.ToCorner).ToList());
        }
    }

    /// <summary>
    /// Pairs a found file with the parser it should go through in ParseComparisonSource.
    /// </summary>
    private sealed record ReportSource(string Path, ParcelReportSourceType SourceType);

    /// <summary>
    /// Merges the lot-element and point-element passes of the lot point list into one builder per
    /// lot number.
    /// </summary>
    private static ParcelBuilder GetOrCreateParcelBuilder(Dictionary<string, ParcelBuilder> parcelsByLot, string lotNo)
    {
        if (!parcelsByLot.TryGetValue(lotNo, out var builder))
        {
            builder = new ParcelBuilder(lotNo);
            parcelsByLot[lotNo] = builder;
        }

        return builder;
    }

    /// <summary>
    /// Overwrites any previous log in full; write failures propagate to RunConsistencyCheck's
    /// caller.
    /// </summary>
    private static void WriteLog(ReportConsistencyResult result)
    {
        Directory.CreateDirectory(result.ReportRoot);
        var logText = BuildLogText(result);
        File.WriteAllText(result.LogPath, logText, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// The Question column holds the authority value and Actual the compared report's value. The
    /// scan time is local time with its UTC offset.
    /// </summary>
    private static string BuildLogText(ReportConsistencyResult result)
    {
        var lines = new System.Text.StringBuilder();
        lines.AppendLine("=== Survey Report Consistency Log ===");
        lines.AppendLine("Scan Time: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", Invariant));
        lines.AppendLine("Scan Root: " + result.ReportRoot);
        lines.AppendLine("Authority: " + (result.AuthorityPath ?? "N/A"));
        lines.AppendLine("Result: " + (result.Success ? "PASS" : "FAIL"));
        lines.AppendLine();
        lines.AppendLine("--- COMPARED SOURCES ---");
        foreach (var report in result.ComparedReports)
        {
            lines.AppendLine($"[{report.SourceType}] {report.FilePath} (parcels parsed: {report.Parcels.Count})");
        }

        // Early failure results carry one warning, and full runs always carry the fixed notes, so
        // in practice this section appears in every log.
        if (result.Warnings.Count > 0)
        {
            lines.AppendLine();
            lines.AppendLine("--- WARNINGS ---");
            foreach (var warning in result.Warnings)
            {
                lines.AppendLine("WARNING: " + warning);
            }
        }

        lines.AppendLine();
        lines.AppendLine("--- MISMATCHES ---");
        if (result.Mismatches.Count == 0)
        {
            lines.AppendLine("No mismatches detected.");
        }
        else
        {
            foreach (var item in result.Mismatches)
            {
                // Only the file name is shown here; the full path appears in the COMPARED SOURCES
                // section.
                lines.AppendLine($"Mismatch: file={Path.GetFileName(item.FilePath)} sourceType={item.SourceType} lot={item.LotNo} segment={item.SegmentOrCorner} field={item.FieldName} Question={item.LdcValue} Actual={item.ComparedValue} Difference={item.Difference}");
            }
        }

        return lines.ToString();
    }
}
