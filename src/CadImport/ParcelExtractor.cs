/*
 * Reads the paragraphs of selected DOCX source files and pulls two kinds of data from them: line
 * segments (lot key, line label, bearing, distance) collected into a SourceGroup, and per-lot
 * summaries (claimants, declared area, computed area) collected into a case-insensitive
 * dictionary. Both passes filter files with IsReadableDrawing, collapse spaces in each paragraph
 * and skip blank ones. They also track the current lot from header or lot-number lines, so each
 * later line is attributed to the most recent lot seen in the same file. All text patterns, group
 * names and finding texts come from StringTable. Problems are appended to the caller's findings
 * list rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CloudSync2;
using Localization;

namespace CadImport;

public sealed class ParcelExtractor
{
    /// <summary>
    /// Used only for ReadDocxParagraphs; each extraction re-reads the files, so calling both public
    /// methods reads every selected file twice.
    /// </summary>
    private readonly ReportFileReader _reader;

    public ParcelExtractor(ReportFileReader reader)
    {
        _reader = reader;
    }

    /// <summary>
    /// Builds segments by pairing each bearing line with a distance, taken either from the same
    /// line after the bearing or from a later distance-only line. Segments go into the group
    /// through ReportValidator.AddSegment. The group's TotalSegments decides whether the
    /// empty-result finding is raised.
    /// </summary>
    public SourceGroup ExtractSegments(List<SourceFile> files, List<Finding> findings, bool useParcelTypes)
    {
        SourceGroup group = new SourceGroup
        {
            SourceName = StringTable.CXU()
        };

        // A file that fails the filter contributes nothing and raises no finding here.
        foreach (SourceFile file in files.Where(IsReadableDrawing))
        {
            List<string> paragraphs;
            // Unlike ExtractParcels, a file that cannot be read is skipped silently, with no
            // finding recorded for it.
            try
            {
                paragraphs = _reader.ReadDocxParagraphs(file.Path);
            }
            catch (Exception)
            {
                continue;
            }

            // Per-file state, so a lot key or an unfinished bearing never carries over into the
            // next file. Segments seen before any lot line get an empty LotKey.
            string lotKey = string.Empty;
            BearingRecord? pendingBearing = null;

            foreach (string paragraph in paragraphs)
            {
                string line = ParcelNormalizer.CollapseSpaces(paragraph);
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Header lines are considered only when useParcelTypes is set. Otherwise, and when
                // a header does not parse, only plain lot-number lines move lotKey. The same line
                // still goes on to the bearing and distance checks below.
                if (useParcelTypes && ParcelNormalizer.TryParseHeader(line, out ParcelIdentity? header) && header != null)
                {
                    lotKey = ParcelNormalizer.BuildParcelLabel(useParcelTypes, header.ParcelType, header.LotNumber, header.BlockNumber);
                }
                else if (ParcelNormalizer.TryGetLotNumber(line, out string lotNumber))
                {
                    lotKey = ParcelNormalizer.BuildParcelLabel(useParcelTypes, null, lotNumber, null);
                }

                // A line that parses as a bearing is never treated as a distance-only line,
                // because the distance branch is an else-if.
                if (TryParseBearingLine(line, out string lineLabel, out string bearing))
                {
                    // A new bearing replaces any pending one; the earlier bearing is dropped
                    // without producing a segment.
                    pendingBearing = new BearingRecord
                    {
                        LotKey = lotKey,
                        LineLabel = lineLabel,
                        Bearing = bearing,
                        SourcePath = file.Path
                    };

                    // The distance is searched only in the text after the bearing match.
                    // RawDistance then keeps the whole line.
                    if (TryParseDistanceAfterBearing(line, out double distance))
                    {
                        ReportValidator.AddSegment(group, new CloudSync2.LineSegment
                        {
                            Source = StringTable.CXU(),
                            SourcePath = file.Path,
                            LotKey = lotKey,
                            LineLabel = lineLabel,
                            Bearing = bearing,
                            Distance = distance,
                            RawDistance = line
                        });
                        // Cleared so a later distance-only line cannot be paired with this bearing
                        // a second time.
                        pendingBearing = null;
                    }
                }
                else if (pendingBearing != null && TryParseDistanceLine(line, out double nextDistance))
                {
                    // Lot key, label and path come from the pending record, so a lot change seen
                    // between the bearing line and this line does not affect the segment. Lines
                    // matching neither pattern leave the pending bearing waiting.
                    ReportValidator.AddSegment(group, new CloudSync2.LineSegment
                    {
                        Source = StringTable.CXU(),
                        SourcePath = pendingBearing.SourcePath,
                        LotKey = pendingBearing.LotKey,
                        LineLabel = pendingBearing.LineLabel,
                        Bearing = pendingBearing.Bearing,
                        Distance = nextDistance,
                        RawDistance = line
                    });
                    pendingBearing = null;
                }
            }
        }

        // Raised once for the whole call when no file produced a segment. Unreadable files,
        // filtered files and unpaired bearings all lead here.
        if (group.TotalSegments == 0)
        {
            findings.Add(new Finding
            {
                Severity = StringTable.Cas(),
                Category = StringTable.GetString17786(),
                Message = StringTable.DQY(),
                ReportStatus = StringTable.DQy(),
                Recommendation = StringTable.DQZ()
            });
        }

        return group;
    }

    /// <summary>
    /// Builds one LotSummary per lot across all readable files, keyed through
    /// ParcelReportReader.GetOrAddParcel. A lot split over several files or repeated in one merges
    /// into the same summary.
    /// </summary>
    public Dictionary<string, LotSummary> ExtractParcels(List<SourceFile> files, List<Finding> findings, bool useParcelTypes)
    {
        Dictionary<string, LotSummary> parcels = new Dictionary<string, LotSummary>(StringComparer.OrdinalIgnoreCase);

        foreach (SourceFile file in files.Where(IsReadableDrawing))
        {
            // The try covers the whole file. An exception from reading or parsing adds a finding,
            // but summaries already updated from earlier lines of that file keep those changes.
            try
            {
                List<string> paragraphs = _reader.ReadDocxParagraphs(file.Path);
                string lotNumber = string.Empty;
                string blockNumber = string.Empty;
                string parcelType = string.Empty;

                foreach (string paragraph in paragraphs)
                {
                    string line = ParcelNormalizer.CollapseSpaces(paragraph);
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    if (useParcelTypes && ParcelNormalizer.TryParseHeader(line, out ParcelIdentity? header) && header != null)
                    {
                        // A header sets lot, block and type together, replacing all three from the
                        // previous lot.
                        lotNumber = header.LotNumber;
                        blockNumber = header.BlockNumber;
                        parcelType = header.ParcelType;
                    }
                    else if (ParcelNormalizer.TryGetLotNumber(line, out string foundLotNumber))
                    {
                        // A plain lot line clears the block and infers the type from the lot
                        // number alone, so no block from an earlier header leaks into this lot.
                        lotNumber = foundLotNumber;
                        blockNumber = string.Empty;
                        parcelType = ParcelNormalizer.InferParcelType(foundLotNumber);
                    }

                    // Lines before the first lot in a file are ignored entirely, including any
                    // claimant or area they contain.
                    if (string.IsNullOrWhiteSpace(lotNumber))
                    {
                        continue;
                    }

                    LotSummary summary = ParcelReportReader.GetOrAddParcel(parcels, lotNumber, parcelType, blockNumber, useParcelTypes);
                    // The file path is added for every line attributed to the lot, not once per
                    // file.
                    summary.SourceFiles.Add(file.Path);

                    // Only fills blanks, so the first non-blank type and block seen for a lot are
                    // kept, even if a later file disagrees.
                    if (string.IsNullOrWhiteSpace(summary.ParcelType))
                    {
                        summary.ParcelType = parcelType;
                    }

                    if (string.IsNullOrWhiteSpace(summary.BlockNumber))
                    {
                        summary.BlockNumber = blockNumber;
                    }

                    // Each matching line adds a claimant, so a lot can collect several.
                    if (TryParseClaimant(line, out string claimant))
                    {
                        summary.Claimants.Add(claimant);
                    }

                    // Later matching lines overwrite earlier ones; the last declared and computed
                    // areas in file order win.
                    if (TryParseDeclaredArea(line, out double declaredArea))
                    {
                        summary.DeclaredArea = declaredArea;
                    }

                    if (TryParseComputedArea(line, out double computedArea))
                    {
                        summary.ComputedArea = computedArea;
                    }
                }
            }
            catch (Exception exception)
            {
                // The path and exception message are joined into ExpectedValue with StringTable
                // separators. Processing then continues with the next file.
                findings.Add(new Finding
                {
                    Severity = StringTable.CaT(),
                    Category = StringTable.GetString17775(),
                    Message = StringTable.DQz(),
                    ExpectedValue = file.Path + StringTable.bKD() + exception.Message + StringTable.Bbb(),
                    ReportStatus = StringTable.GetString17904(),
                    Recommendation = StringTable.DqA()
                });
            }
        }

        return parcels;
    }

    /// <summary>
    /// A file passes only when it is non-null and its ReadStatus and FileType both equal the
    /// expected StringTable values, ignoring case. Its path must also contain one of two
    /// StringTable substrings.
    /// </summary>
    public static bool IsReadableDrawing(SourceFile file)
    {
        if (file == null || !string.Equals(file.ReadStatus, StringTable.BDO(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(file.FileType, StringTable.bIJ(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return file.Path.Contains(StringTable.CXU(), StringComparison.OrdinalIgnoreCase)
            || file.Path.Contains(StringTable.Dqa(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both the label pattern and the bearing pattern must match somewhere in the line. Their
    /// captured groups must then pass TryParseLotLabel and TryNormalizeRange, which set the out
    /// values on success.
    /// </summary>
    private static bool TryParseBearingLine(string line, out string lineLabel, out string bearing)
    {
        lineLabel = string.Empty;
        bearing = string.Empty;

        Match labelMatch = Regex.Match(line, StringTable.DqB(), RegexOptions.IgnoreCase);
        Match bearingMatch = Regex.Match(line, StringTable.Dqb(), RegexOptions.IgnoreCase);

        return labelMatch.Success
            && bearingMatch.Success
            && ParcelNormalizer.TryParseLotLabel(labelMatch.Groups[StringTable.DqC()].Value, out lineLabel)
            && ParcelNormalizer.TryNormalizeRange(bearingMatch.Groups[StringTable.r()].Value, out bearing);
    }

    /// <summary>
    /// Searching only after the bearing match keeps digits inside the bearing itself from being
    /// read as the distance.
    /// </summary>
    private static bool TryParseDistanceAfterBearing(string line, out double distance)
    {
        distance = 0d;

        Match bearingMatch = Regex.Match(line, StringTable.Dqb(), RegexOptions.IgnoreCase);
        if (!bearingMatch.Success)
        {
            return false;
        }

        string remainder = line.Substring(bearingMatch.Index + bearingMatch.Length);
        Match distanceMatch = Regex.Match(remainder, StringTable.Dqc(), RegexOptions.IgnoreCase);
        if (!distanceMatch.Success)
        {
            return false;
        }

        // Each occurrence of StringTable.BBj() is removed first. The rest must fit
        // NumberStyles.Float under invariant culture, meaning an optional sign, digits, a '.'
        // decimal point, an exponent and surrounding whitespace, or false is returned.
        return double.TryParse(
            distanceMatch.Groups[StringTable.S()].Value.Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out distance);
    }

    /// <summary>
    /// Tries a direct distance pattern first, then a looser fallback pattern that is applied only
    /// to lines that are not bearing lines.
    /// </summary>
    private static bool TryParseDistanceLine(string line, out double distance)
    {
        distance = 0d;

        Match directMatch = Regex.Match(line, StringTable.DqD(), RegexOptions.IgnoreCase);
        // Once the direct pattern matches, its parse result is final; a failed parse returns false
        // without trying the fallback.
        if (directMatch.Success)
        {
            return double.TryParse(
                directMatch.Groups[StringTable.S()].Value.Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out distance);
        }

        // Keeps the fallback pattern from taking a number out of a bearing line.
        if (TryParseBearingLine(line, out _, out _))
        {
            return false;
        }

        Match fallbackMatch = Regex.Match(line, StringTable.Dqd(), RegexOptions.IgnoreCase);
        if (!fallbackMatch.Success)
        {
            return false;
        }

        return double.TryParse(
            fallbackMatch.Groups[StringTable.S()].Value.Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out distance);
    }

    /// <summary>
    /// Extracts the named group of the claimant pattern and collapses its spaces. A match whose
    /// group is blank after collapsing counts as no claimant.
    /// </summary>
    private static bool TryParseClaimant(string line, out string claimant)
    {
        claimant = string.Empty;

        Match match = Regex.Match(line, StringTable.DqE(), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }

        claimant = ParcelNormalizer.CollapseSpaces(match.Groups[StringTable.bVm()].Value);
        return !string.IsNullOrWhiteSpace(claimant);
    }

    /// <summary>
    /// The declared and computed area parsers differ only in pattern; both strip StringTable.BBj()
    /// and delegate to ParcelNormalizer.TryParseNumber.
    /// </summary>
    private static bool TryParseDeclaredArea(string line, out double area)
    {
        area = 0d;

        Match match = Regex.Match(line, StringTable.Dqe(), RegexOptions.IgnoreCase);
        return match.Success
            && ParcelNormalizer.TryParseNumber(match.Groups[StringTable.bVx()].Value.Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal), out area);
    }

    private static bool TryParseComputedArea(string line, out double area)
    {
        area = 0d;

        Match match = Regex.Match(line, StringTable.DqF(), RegexOptions.IgnoreCase);
        return match.Success
            && ParcelNormalizer.TryParseNumber(match.Groups[StringTable.bVx()].Value.Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal), out area);
    }
}
