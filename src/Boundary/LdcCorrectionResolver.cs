/*
 * Finds corrected distance and bearing data for a lot or block boundary segment, given an accuracy
 * code, a lot or block identity and the segment's position in its outline. An instance is built
 * through Create or CreateDisabled, and this class never modifies its collections afterwards.
 * Every public lookup returns false at once on a disabled instance. Lookups draw on three sources:
 * parsed lot boundary lines in BoundaryData, correction dictionaries keyed first by a block
 * identity string and then by a segment name, and block boundary segments that carry their own
 * geometry. TryGetCorrectionAtPoints scores competing candidates against the measured segment and
 * accepts a result only within the tolerances of CorrectionMatchesMeasurement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Services.Survey;

namespace Boundary;

/// <summary>
/// All fields are readonly and set only in the private constructor, so the two static factories are
/// the only way to get an instance and its state stays fixed afterwards.
/// </summary>
public sealed class LdcCorrectionResolver
{
    private readonly bool _enabled;
    private readonly string _drawingDirectory;
    private readonly string _drawingName;
    private readonly string _boundaryPath;
    private readonly IReadOnlyList<LdcBoundaryData> _boundaryData;
    /// <summary>
    /// The outer key is a block identity string shaped like those GetEquivalentBlockIdentifiers
    /// yields, each ending with the accuracy code. The inner key is a segment name. It holds one
    /// correction per segment.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Dictionary<string, LdcCorrectedSegmentData>> _resultantLotCorrections;
    /// <summary>
    /// Same keying as _resultantLotCorrections, but each segment maps to a list of competing
    /// corrections that TryGetCorrectionAtPoints scores against the measured geometry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>> _resultantLotCorrectionCandidates;
    /// <summary>
    /// Keyed by segment name alone, with no block identity, and read only when the accuracy equals
    /// StringTable.jq().
    /// </summary>
    private readonly IReadOnlyDictionary<string, LdcCorrectedSegmentData> _consolidationBoundaryCorrections;
    /// <summary>
    /// Segments with stored Start and End points, scanned in list order by
    /// TryGetBlockBoundaryCorrection and TryGetCandidateGeometry.
    /// </summary>
    private readonly IReadOnlyList<CorrectedSegment> _blockBoundarySegments;
    private readonly IReadOnlyList<string> _messages;

    private LdcCorrectionResolver(
        bool isEnabled,
        string drawingDirectory,
        string drawingName,
        string? boundaryPath,
        IReadOnlyList<LdcBoundaryData> boundaryData,
        IReadOnlyDictionary<string, Dictionary<string, LdcCorrectedSegmentData>> resultantLotCorrections,
        IReadOnlyDictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>> resultantLotCorrectionCandidates,
        IReadOnlyDictionary<string, LdcCorrectedSegmentData> consolidationBoundaryCorrections,
        IReadOnlyList<CorrectedSegment> blockBoundarySegments,
        IReadOnlyList<string> messages)
    {
        _enabled = isEnabled;
        _drawingDirectory = drawingDirectory;
        _drawingName = drawingName;
        _boundaryPath = boundaryPath;
        _boundaryData = boundaryData;
        _resultantLotCorrections = resultantLotCorrections;
        _resultantLotCorrectionCandidates = resultantLotCorrectionCandidates;
        _consolidationBoundaryCorrections = consolidationBoundaryCorrections;
        _blockBoundarySegments = blockBoundarySegments;
        _messages = messages;
    }

    public bool IsEnabled => _enabled;
    public string DrawingDirectory => _drawingDirectory;
    public string DrawingName => _drawingName;
    public string BoundaryPath => _boundaryPath;
    public IReadOnlyList<LdcBoundaryData> BoundaryData => _boundaryData;
    public IReadOnlyDictionary<string, Dictionary<string, LdcCorrectedSegmentData>> ResultantLotCorrections => _resultantLotCorrections;
    public IReadOnlyDictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>> ResultantLotCorrectionCandidates => _resultantLotCorrectionCandidates;
    public IReadOnlyDictionary<string, LdcCorrectedSegmentData> ConsolidationBoundaryCorrections => _consolidationBoundaryCorrections;
    public IReadOnlyList<CorrectedSegment> BlockBoundarySegments => _blockBoundarySegments;
    public IReadOnlyList<string> Messages => _messages;

    /// <summary>
    /// Builds an instance whose lookups all return false. The empty dictionaries are
    /// case-insensitive, so code that reads the public properties directly still gets the same key
    /// matching used elsewhere in this class.
    /// </summary>
    public static LdcCorrectionResolver CreateDisabled(string drawingDirectory, string drawingName)
    {
        return new LdcCorrectionResolver(
            isEnabled: false,
            drawingDirectory: drawingDirectory,
            drawingName: drawingName,
            boundaryPath: null,
            boundaryData: Array.Empty<LdcBoundaryData>(),
            resultantLotCorrections: new Dictionary<string, Dictionary<string, LdcCorrectedSegmentData>>(StringComparer.OrdinalIgnoreCase),
            resultantLotCorrectionCandidates: new Dictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>>(StringComparer.OrdinalIgnoreCase),
            consolidationBoundaryCorrections: new Dictionary<string, LdcCorrectedSegmentData>(StringComparer.OrdinalIgnoreCase),
            blockBoundarySegments: Array.Empty<CorrectedSegment>(),
            messages: Array.Empty<string>());
    }

    /// <summary>
    /// Keeps the caller's collections as given. Dictionary key matching in the lookups therefore
    /// follows whatever comparer the caller built them with.
    /// </summary>
    public static LdcCorrectionResolver Create(
        string drawingDirectory,
        string drawingName,
        string? boundaryPath,
        IReadOnlyList<LdcBoundaryData> boundaryData,
        IReadOnlyDictionary<string, Dictionary<string, LdcCorrectedSegmentData>> resultantLotCorrections,
        IReadOnlyDictionary<string, Dictionary<string, List<LdcCorrectedSegmentData>>> resultantLotCorrectionCandidates,
        IReadOnlyDictionary<string, LdcCorrectedSegmentData> consolidationBoundaryCorrections,
        IReadOnlyList<CorrectedSegment> blockBoundarySegments,
        IReadOnlyList<string> messages)
    {
        return new LdcCorrectionResolver(
            isEnabled: true,
            drawingDirectory: drawingDirectory,
            drawingName: drawingName,
            boundaryPath: boundaryPath,
            boundaryData: boundaryData,
            resultantLotCorrections: resultantLotCorrections,
            resultantLotCorrectionCandidates: resultantLotCorrectionCandidates,
            consolidationBoundaryCorrections: consolidationBoundaryCorrections,
            blockBoundarySegments: blockBoundarySegments,
            messages: messages);
    }

    /// <summary>
    /// Tries sources in a fixed order: lot boundary lines (jF only), then block correction
    /// dictionaries (jF, jH, jI, jJ), then consolidation corrections (jq), then lot boundary lines
    /// for every other accuracy. The first hit wins. Correction stays default when false is
    /// returned.
    /// </summary>
    public bool TryGetCorrection(
        string accuracy,
        string? lotId,
        string blockNumber,
        int lineIndex,
        int lineCount,
        out LdcCorrectedSegmentData correction)
    {
        correction = default;
        if (!IsEnabled)
        {
            return false;
        }

        // Uses the same numbering as TryGetCorrectionForLotSegment, so lineCount must be positive;
        // with zero, the modulo in GetSegmentIdentity throws DivideByZeroException.
        var segmentName = GetSegmentIdentity(lineIndex, lineCount);

        // For jF the lot's own boundary lines take precedence over any block dictionary entry.
        if (accuracy.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
        {
            var hasLotBoundary = BoundaryData.Any(x =>
                string.Equals(x.LotNumber, lotId, StringComparison.OrdinalIgnoreCase));

            if (TryGetCorrectionForLotSegment(accuracy, lotId, segmentName, lineIndex, lineCount, out correction))
            {
                return true;
            }

            // When the lot has boundary data but no line matched this segment, the block
            // dictionaries are not consulted, so a lot outline that lacks the segment yields no
            // correction.
            if (hasLotBoundary)
            {
                return false;
            }
        }

        if (accuracy.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            foreach (var equivalentBlock in GetEquivalentBlockIdentifiers(accuracy, lotId, blockNumber))
            {
                if (ResultantLotCorrections.TryGetValue(equivalentBlock, out var blockCorrections) &&
                    blockCorrections.TryGetValue(segmentName, out correction))
                {
                    return true;
                }

                // For jH, each identity also gets a reversed-name lookup before the loop moves to
                // the next identity. An exact match under any identity still beats a reversed one
                // only if it comes earlier in the sequence.
                if (accuracy.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase) &&
                    ResultantLotCorrections.TryGetValue(equivalentBlock, out blockCorrections) &&
                    TryGetNormalizedBlockCorrection(blockCorrections, segmentName, out correction))
                {
                    return true;
                }
            }
        }

        if (accuracy.Equals(StringTable.jq(), StringComparison.OrdinalIgnoreCase))
        {
            if (ConsolidationBoundaryCorrections.TryGetValue(segmentName, out correction))
            {
                return true;
            }
        }

        // The lot segment lookup was already tried above for jF, so repeating it here could not
        // succeed.
        if (accuracy.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // For accuracies other than the five named here, this lot-line lookup is the only source.
        // A null lotId finds no boundary unless some LotNumber is also null.
        return TryGetCorrectionForLotSegment(accuracy, lotId, segmentName, lineIndex, lineCount, out correction);
    }

    /// <summary>
    /// For jF, jI and jJ, the scored candidate lists are searched first. If any candidate exists,
    /// the measurement check alone decides the answer, with no fallback to TryGetCorrection. jH and
    /// other accuracies, or a missing candidate, go through TryGetCorrection instead.
    /// </summary>
    public bool TryGetCorrectionAtPoints(
        string accuracy,
        string? lotId,
        string blockNumber,
        int lineIndex,
        int lineCount,
        ScPoint start,
        ScPoint end,
        double measuredBearing,
        double measuredDistance,
        out LdcCorrectedSegmentData correction)
    {
        correction = default;
        if (!IsEnabled)
        {
            return false;
        }

        var segmentName = GetSegmentIdentity(lineIndex, lineCount);
        if (accuracy.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            var hasCandidate = false;
            LdcCorrectedSegmentData bestCandidate = default;
            var bestScore = double.MaxValue;
            // Scans every equivalent identity rather than stopping at the first hit, so the lowest
            // score across all identities is kept.
            foreach (var blockIdentity in GetEquivalentBlockIdentifiers(accuracy, lotId, blockNumber))
            {
                if (ResultantLotCorrectionCandidates.TryGetValue(blockIdentity, out var blockCandidates) &&
                    blockCandidates.TryGetValue(segmentName, out var candidates) &&
                    candidates.Count != 0)
                {
                    var selected = SelectBestCorrectionCandidate(candidates, start, end, measuredBearing, measuredDistance, out var score);
                    // The strict comparison keeps the earliest identity on equal scores.
                    // hasCandidate makes the first selection win even if its score is
                    // double.MaxValue.
                    if (!hasCandidate || score < bestScore)
                    {
                        hasCandidate = true;
                        bestCandidate = selected;
                        bestScore = score;
                    }
                }
            }

            if (hasCandidate)
            {
                if (CorrectionMatchesMeasurement(bestCandidate, measuredBearing, measuredDistance))
                {
                    correction = bestCandidate;
                    return true;
                }

                // The best-scoring candidate failed the tolerances. Returning here stops a weaker
                // dictionary entry from being used in its place.
                return false;
            }
        }

        if (!TryGetCorrection(accuracy, lotId, blockNumber, lineIndex, lineCount, out correction))
        {
            return false;
        }

        // Only the four accuracies with block lookups must agree with the measurement. jq and
        // lot-only results are returned unchecked.
        if (RequiresMatchingCorrectionGeometry(accuracy) &&
            !CorrectionMatchesMeasurement(correction, measuredBearing, measuredDistance))
        {
            correction = default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Passing an empty block number makes GetEquivalentBlockIdentifiers skip its jF block-key
    /// branch and fall through to the plain lotId plus accuracy key.
    /// </summary>
    public bool TryGetCorrectionForLot(
        string accuracy,
        string? lotId,
        int lineIndex,
        int lineCount,
        out LdcCorrectedSegmentData correction)
    {
        return TryGetCorrection(
            accuracy,
            lotId,
            string.Empty,
            lineIndex,
            lineCount,
            out correction);
    }

    /// <summary>
    /// Accepts the first block boundary segment, in list order, that contains both measured
    /// endpoints within IsPointOnSegment's tolerances. The stored distance is returned unchanged.
    /// </summary>
    public bool TryGetBlockBoundaryCorrection(ScPoint start, ScPoint end, out LdcCorrectedSegmentData correction)
    {
        correction = default;
        if (!IsEnabled)
        {
            return false;
        }

        foreach (var boundarySegment in BlockBoundarySegments)
        {
            if (!IsPointOnSegment(start, boundarySegment.Start, boundarySegment.End) ||
                !IsPointOnSegment(end, boundarySegment.Start, boundarySegment.End))
            {
                continue;
            }

            correction = boundarySegment.Correction;

            // A negative dot product between the measured and stored directions means the segment
            // was traced the other way. The bearing is turned 180 degrees, so a stored azimuth of
            // 30 becomes 210. CreateBearingData rebuilds its degree and minute strings rounded to
            // whole minutes.
            if (correction.Bearing != null &&
                IsOppositeDirection(start, end, boundarySegment.Start, boundarySegment.End))
            {
                correction = boundarySegment.Correction;
                var flippedBearing = NormalizeAzimuth(correction.Bearing.Azimuth + 180d);
                correction = correction with { Bearing = CreateBearingData(flippedBearing) };
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses only the first line of the lot that passes IsDataSegment. If that line fails to parse,
    /// false is returned without trying later data lines.
    /// </summary>
    public bool TryGetLotCorrection(string lotNumber, out LdcCorrectedSegmentData correction)
    {
        correction = default;
        if (!IsEnabled)
        {
            return false;
        }

        var boundary = BoundaryData.FirstOrDefault(x =>
            string.Equals(x.LotNumber, lotNumber, StringComparison.OrdinalIgnoreCase));
        var line = boundary?.Lines.FirstOrDefault(x =>
            IsDataSegment(x.From?.Trim() ?? string.Empty, x.To?.Trim() ?? string.Empty));
        if (line == null ||
            !ParseDistance(line.Distance, out var distance) ||
            !ParseBearing(line.NS, line.Degrees, line.Minutes, line.EW, out var measuredBearing))
        {
            return false;
        }

        // Built the same way as in TryGetCorrectionForLotSegment: the parsed distance, both
        // boolean flags true, the original bearing strings with the computed azimuth, and the four
        // trailing values null.
        correction = new LdcCorrectedSegmentData(
            distance,
            true,
            true,
            new LdcBearingData(line.NS, line.Degrees, line.Minutes, line.EW, measuredBearing),
            null,
            null,
            null,
            null);
        return true;
    }

    /// <summary>
    /// A lazy sequence of dictionary keys, each ending in Bbc() plus the accuracy. Callers stop
    /// enumerating at their first hit, so order sets priority. A null lotId takes part as empty
    /// text in the concatenations.
    /// </summary>
    private static IEnumerable<string> GetEquivalentBlockIdentifiers(string accuracy, string? lotId, string blockNumber)
    {
        if (accuracy.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(blockNumber))
        {
            // For jF with a block number, exactly one key is produced from lot, block and
            // accuracy, and the alias rules below are skipped.
            yield return $"{lotId}{StringTable.bvx()}{blockNumber}{StringTable.Bbc()}{accuracy}";
            yield break;
        }

        if (accuracy.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            foreach (var token in GetBlockTokenAliases(lotId).Select(x => x + StringTable.Bbc() + accuracy))
            {
                yield return token;
            }

            yield break;
        }

        if (accuracy.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            foreach (var token in GetBlockIdentifierVariants(lotId, accuracy).Select(x => x + StringTable.Bbc() + accuracy))
            {
                yield return token;
            }

            yield break;
        }

        // Any other accuracy, and jF without a block number, falls back to the plain lot key.
        yield return lotId + StringTable.Bbc() + accuracy;
    }

    /// <summary>
    /// Returns empty for blank input. Otherwise it trims, removes the accuracy-specific pattern
    /// (bSv for jI, bSV for jJ, case-insensitively), then replaces each bPI match with bDQ and
    /// trims again.
    /// </summary>
    private static string NormalizeBlockToken(string? value, string accuracy)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        if (accuracy.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            normalized = Regex.Replace(normalized, StringTable.bSv(), string.Empty, RegexOptions.IgnoreCase);
        }
        else if (accuracy.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            normalized = Regex.Replace(normalized, StringTable.bSV(), string.Empty, RegexOptions.IgnoreCase);
        }

        return Regex.Replace(normalized, StringTable.bPI(), StringTable.bDQ())
            .Trim();
    }

    /// <summary>
    /// Yields the trimmed raw value first, then a stripped form and that form with the bPH prefix.
    /// The stripped form can equal the raw value, so duplicates are possible. Null or blank input
    /// yields nothing.
    /// </summary>
    private static IEnumerable<string> GetBlockTokenAliases(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            yield return value.Trim();
        }

        // The regex runs on the untrimmed value; the Trim after the bPI replacement removes any
        // edge whitespace.
        var withoutCoordinateToken = Regex.Replace(value ?? string.Empty, StringTable.LookupString23875(), string.Empty, RegexOptions.IgnoreCase);
        withoutCoordinateToken = Regex.Replace(withoutCoordinateToken, StringTable.bPI(), StringTable.bDQ()).Trim();
        if (string.IsNullOrWhiteSpace(withoutCoordinateToken))
        {
            yield break;
        }

        yield return withoutCoordinateToken;
        yield return StringTable.bPH() + withoutCoordinateToken;
    }

    /// <summary>
    /// Same shape as GetBlockTokenAliases, but the stripping comes from NormalizeBlockToken and the
    /// prefix depends on the accuracy: bSr for jI, bSS for jJ, none otherwise.
    /// </summary>
    private static IEnumerable<string> GetBlockIdentifierVariants(string? value, string accuracy)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            yield return value.Trim();
        }

        var normalized = NormalizeBlockToken(value, accuracy);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            yield break;
        }

        yield return normalized;

        if (accuracy.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase))
        {
            yield return StringTable.bSr() + normalized;
        }
        else if (accuracy.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase))
        {
            yield return StringTable.bSS() + normalized;
        }
    }

    /// <summary>
    /// Matches a boundary line by its trimmed From and To labels against the one-based point
    /// numbers of the segment. The first line whose labels match and whose distance and bearing
    /// both parse wins. A line that matches but fails to parse is skipped.
    /// </summary>
    private bool TryGetCorrectionForLotSegment(
        string accuracy,
        string? lotId,
        string segmentName,
        int lineIndex,
        int lineCount,
        out LdcCorrectedSegmentData correction)
    {
        correction = default;

        var boundary = BoundaryData.FirstOrDefault(x =>
            string.Equals(x.LotNumber, lotId, StringComparison.OrdinalIgnoreCase));
        if (boundary == null)
        {
            return false;
        }

        var from = (lineIndex + 1).ToString(CultureInfo.InvariantCulture);
        // The last edge closes the outline. With lineCount 3, lineIndex 2 gives from "3" and to
        // "1", and lineIndex 0 gives "1" and "2". Labels are compared as text, so "03" would not
        // match "3".
        var to = (lineIndex == lineCount - 1 ? 1 : lineIndex + 2).ToString(CultureInfo.InvariantCulture);
        foreach (var line in boundary.Lines)
        {
            var lineFrom = line.From?.Trim() ?? string.Empty;
            var lineTo = line.To?.Trim() ?? string.Empty;
            if (lineFrom.Equals(from, StringComparison.OrdinalIgnoreCase) &&
                lineTo.Equals(to, StringComparison.OrdinalIgnoreCase) &&
                ParseDistance(line.Distance, out var distance) &&
                ParseBearing(line.NS, line.Degrees, line.Minutes, line.EW, out var measuredBearing))
            {
                correction = new LdcCorrectedSegmentData(
                    distance,
                    true,
                    true,
                    new LdcBearingData(line.NS, line.Degrees, line.Minutes, line.EW, measuredBearing),
                    null,
                    null,
                    null,
                    null);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks every boundary and every parsed data line, and checks lot and point only after parsing
    /// succeeds.
    /// </summary>
    public bool TryGetCorrectionByLotAndPoint(string lotId, ScPoint point, out LdcCorrectedSegmentData correction)
    {
        correction = default;
        if (!IsEnabled)
        {
            return false;
        }

        foreach (var boundary in BoundaryData)
        {
            var matchesLot = string.Equals(boundary.LotNumber, lotId, StringComparison.OrdinalIgnoreCase);
            foreach (var line in boundary.Lines)
            {
                var from = line.From?.Trim() ?? string.Empty;
                var to = line.To?.Trim() ?? string.Empty;
                if (!IsDataSegment(from, to) ||
                    !ParseDistance(line.Distance, out var distance) ||
                    !ParseBearing(line.NS, line.Degrees, line.Minutes, line.EW, out var measuredBearing))
                {
                    continue;
                }

                // Compares against the line's end coordinates, not its start, with 0.01 allowed on
                // each axis separately.
                var matchesPoint = Math.Abs(point.PreciseX - line.ToX) <= 0.01 &&
                    Math.Abs(point.PreciseY - line.ToY) <= 0.01;
                // A line is accepted only when it belongs to the lot and its end point matches.
                // The first data segment in BoundaryData
                // order wins.
                if (!matchesLot || !matchesPoint)
                {
                    continue;
                }

                correction = new LdcCorrectedSegmentData(
                    distance,
                    true,
                    true,
                    new LdcBearingData(line.NS, line.Degrees, line.Minutes, line.EW, measuredBearing),
                    null,
                    null,
                    null,
                    null);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a name from one-based point numbers joined by BBk(). With lineCount 4, lineIndex 0
    /// gives 1 and 2, and lineIndex 3 gives 4 and 1. The modulo already wraps the last edge to 1,
    /// and the explicit branch sets the same value.
    /// </summary>
    private static string GetSegmentIdentity(int lineIndex, int lineCount)
    {
        var fromPoint = lineIndex + 1;
        var toPoint = (lineIndex + 1) % lineCount + 1;
        if (lineIndex == lineCount - 1)
        {
            toPoint = 1;
        }

        return $"{fromPoint}{StringTable.BBk()}{toPoint}";
    }

    /// <summary>
    /// Accepts three cases: From equals CBp() with any To; From equals bou() with To equal to JL();
    /// or From starts with bou() with To equal to JL(). All comparisons ignore case.
    /// </summary>
    private static bool IsDataSegment(string? from, string? to)
    {
        var fromText = from ?? string.Empty;
        var toText = to ?? string.Empty;
        var hasCurveEnd = string.Equals(toText, StringTable.JL(), StringComparison.OrdinalIgnoreCase);
        return string.Equals(fromText, StringTable.bou(), StringComparison.OrdinalIgnoreCase) && hasCurveEnd ||
               string.Equals(fromText, StringTable.CBp(), StringComparison.OrdinalIgnoreCase) ||
               fromText.StartsWith(StringTable.bou(), StringComparison.OrdinalIgnoreCase) && hasCurveEnd;
    }

    /// <summary>
    /// Strips every BBj() occurrence, then parses with the invariant culture, allowing surrounding
    /// spaces, a sign, a decimal point, comma thousands separators and an exponent. For example,
    /// "1,234.5" parses to 1234.5.
    /// </summary>
    private static bool ParseDistance(string? raw, out double distance)
    {
        var cleaned = (raw ?? string.Empty).Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal);
        return double.TryParse(
            cleaned,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out distance);
    }

    /// <summary>
    /// All four parts must be non-blank and the degree and minute texts must parse. Otherwise it
    /// returns false with azimuth 0.
    /// </summary>
    private static bool ParseBearing(string? ns, string? degrees, string? minutes, string? ew, out double azimuth)
    {
        azimuth = 0;
        if (string.IsNullOrWhiteSpace(ns) || string.IsNullOrWhiteSpace(degrees) || string.IsNullOrWhiteSpace(minutes) || string.IsNullOrWhiteSpace(ew))
        {
            return false;
        }

        if (!double.TryParse(degrees, NumberStyles.Float, CultureInfo.InvariantCulture, out var deg) ||
            !double.TryParse(minutes, NumberStyles.Float, CultureInfo.InvariantCulture, out var min))
        {
            return false;
        }

        // Minutes become a fraction of a degree: 30 degrees 30 minutes gives 30.5.
        var totalDegrees = deg + (min / 60d);
        if (ns.Equals(StringTable.aHG(), StringComparison.OrdinalIgnoreCase) && ew.Equals(StringTable.aHg(), StringComparison.OrdinalIgnoreCase))
        {
            azimuth = totalDegrees;
        }
        else if (ns.Equals(StringTable.BBT(), StringComparison.OrdinalIgnoreCase) && ew.Equals(StringTable.aHg(), StringComparison.OrdinalIgnoreCase))
        {
            // With 30.5 degrees, this pairing gives azimuth 149.5, and the next gives 210.5.
            azimuth = 180d - totalDegrees;
        }
        else if (ns.Equals(StringTable.BBT(), StringComparison.OrdinalIgnoreCase) && ew.Equals(StringTable.BBp(), StringComparison.OrdinalIgnoreCase))
        {
            azimuth = 180d + totalDegrees;
        }
        else
        {
            // Every pairing not matched above, including unrecognised texts, lands here. 30.5
            // degrees gives 329.5.
            azimuth = 360d - totalDegrees;
        }

        return true;
    }

    /// <summary>
    /// Checks perpendicular distance from the infinite line (at most 0.1), then position along the
    /// segment as a fraction from -0.01 to 1.01. The overshoot allowed at the ends therefore grows
    /// with segment length.
    /// </summary>
    private static bool IsPointOnSegment(ScPoint point, ScPoint start, ScPoint end)
    {
        var ab = end.PreciseX - start.PreciseX;
        var bb = end.PreciseY - start.PreciseY;
        var length = Math.Sqrt((ab * ab) + (bb * bb));
        // A segment of length 0.001 or less is treated as a point, matched within 0.1 of its
        // start.
        if (length <= 0.001)
        {
            return ScPoint.PreciseDistance(point, start) <= 0.1d;
        }

        var ap = point.PreciseX - start.PreciseX;
        var ap2 = point.PreciseY - start.PreciseY;
        var crossProduct = Math.Abs((ab * ap2) - (bb * ap));
        var distanceToLine = crossProduct / length;
        if (distanceToLine > 0.1d)
        {
            return false;
        }

        var dot = (ap * ab) + (ap2 * bb);
        var projection = dot / ((ab * ab) + (bb * bb));
        // For segment (0,0) to (10,0): point (5,0.05) has line distance 0.05 and projection 0.5,
        // so it passes. Point (10.2,0) has projection 1.02, so it fails.
        return projection >= -0.01d && projection <= 1.01d;
    }

    /// <summary>
    /// The caller guarantees a non-empty list. Among several candidates, the first one with the
    /// lowest score wins ties.
    /// </summary>
    private LdcCorrectedSegmentData SelectBestCorrectionCandidate(
        IReadOnlyList<LdcCorrectedSegmentData> candidates,
        ScPoint start,
        ScPoint end,
        double measuredBearing,
        double measuredDistance,
        out double bestScore)
    {
        if (candidates.Count == 1)
        {
            bestScore = ScoreCandidate(candidates[0], start, end, measuredBearing, measuredDistance);
            return candidates[0];
        }

        var best = candidates[0];
        bestScore = double.MaxValue;
        foreach (var candidate in candidates)
        {
            var candidateScore = ScoreCandidate(candidate, start, end, measuredBearing, measuredDistance);

            if (candidateScore < bestScore)
            {
                best = candidate;
                bestScore = candidateScore;
            }
        }

        return best;
    }

    /// <summary>
    /// Lower is better. The score adds distance error times 100, bearing difference times 25 (or a
    /// flat 500 without a bearing), and, when geometry is found, the difference from the geometry's
    /// bearing times 50 plus the smaller endpoint error. Measured 20.00 against 20.05 with a 0.4
    /// degree bearing gap and no geometry scores 5 plus 10, or 15.
    /// </summary>
    private double ScoreCandidate(
        LdcCorrectedSegmentData candidate,
        ScPoint start,
        ScPoint end,
        double measuredBearing,
        double measuredDistance)
    {
        var score = Math.Abs(measuredDistance - candidate.Distance) * 100d;
        if (candidate.HasBearingCorrection && candidate.Bearing != null)
        {
            score += AngularDistance(measuredBearing, candidate.Bearing.Azimuth) * 25d;
        }
        else
        {
            // A candidate with no bearing is heavily penalised, so one with a bearing within 20
            // degrees wins at an equal distance.
            score += 500d;
        }

        if (TryGetCandidateGeometry(candidate, out var candidateStart, out var candidateEnd))
        {
            var candidateBearing = SegmentBearing(candidateStart, candidateEnd);
            score += AngularDistance(measuredBearing, candidateBearing) * 50d;

            // Stored geometry may run either way, so the measured endpoints are tried in both
            // orders and the smaller error counts.
            var forwardEndpointError = GetEndpointError(start, end, candidateStart, candidateEnd);
            var reversedEndpointError = GetEndpointError(end, start, candidateStart, candidateEnd);
            score += Math.Min(forwardEndpointError, reversedEndpointError);
        }

        return score;
    }

    /// <summary>
    /// Recovers a candidate's geometry from its source. For jG it uses the named line of the source
    /// lot's boundary. For jH it uses a block boundary segment whose block number is among the
    /// aliases and whose name matches in either direction.
    /// </summary>
    private bool TryGetCandidateGeometry(
        LdcCorrectedSegmentData candidate,
        out ScPoint start,
        out ScPoint end)
    {
        start = default;
        end = default;
        if (string.IsNullOrWhiteSpace(candidate.SourceBoundarySegment))
        {
            return false;
        }

        var sourceLayer = candidate.SourceLayer?.Trim() ?? string.Empty;
        if (sourceLayer.Equals(StringTable.jG(), StringComparison.OrdinalIgnoreCase))
        {
            var boundary = BoundaryData.FirstOrDefault(x =>
                string.Equals(x.LotNumber, candidate.SourceLotNumber, StringComparison.OrdinalIgnoreCase));
            if (boundary != null &&
                TryFindBoundaryLine(boundary, candidate.SourceBoundarySegment, out var boundaryLine))
            {
                start = new ScPoint(boundaryLine.FromX, boundaryLine.FromY, 0d);
                end = new ScPoint(boundaryLine.ToX, boundaryLine.ToY, 0d);
                // A jG line of length 0.001 or less gives false here, and so does any failed jG
                // lookup, since the jH branch below cannot also apply.
                return ScPoint.PreciseDistance(start, end) > 0.001d;
            }
        }

        if (sourceLayer.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase))
        {
            var blockIdentityValue = !string.IsNullOrWhiteSpace(candidate.SourceBlockNumber)
                ? candidate.SourceBlockNumber
                : candidate.SourceLotNumber ?? string.Empty;
            // Uses the default ordinal, case-sensitive comparer, unlike the case-insensitive
            // matching elsewhere. A block number must equal an alias exactly. The set also removes
            // duplicate aliases.
            var candidateBlockTokens = new HashSet<string>();
            foreach (var token in GetBlockTokenAliases(blockIdentityValue))
            {
                candidateBlockTokens.Add(token);
            }
            foreach (var boundarySegment in BlockBoundarySegments)
            {
                if (!candidateBlockTokens.Contains(boundarySegment.BlockNumber ?? string.Empty) ||
                    !SegmentNamesMatch(boundarySegment.SegmentName, candidate.SourceBoundarySegment))
                {
                    continue;
                }

                start = boundarySegment.Start;
                end = boundarySegment.End;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the line in its stored orientation even when it matched only with reversed labels,
    /// so the caller's geometry may run opposite to the segment name.
    /// </summary>
    private static bool TryFindBoundaryLine(LdcBoundaryData boundary, string segmentName, out BoundaryLine line)
    {
        line = null!;
        if (boundary.Lines.Count == 0 || !TryParseSegmentName(segmentName, out var fromPoint, out var toPoint))
        {
            return false;
        }

        line = boundary.Lines.FirstOrDefault(x =>
            string.Equals(x.From?.Trim(), fromPoint, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.To?.Trim(), toPoint, StringComparison.OrdinalIgnoreCase))!;
        if (line != null)
        {
            return true;
        }

        line = boundary.Lines.FirstOrDefault(x =>
            string.Equals(x.From?.Trim(), toPoint, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.To?.Trim(), fromPoint, StringComparison.OrdinalIgnoreCase))!;
        return line != null;
    }

    /// <summary>
    /// Names match when they are equal ignoring case, or when both parse and one is the other
    /// reversed, as with "3-4" and "4-3".
    /// </summary>
    private static bool SegmentNamesMatch(string first, string second)
    {
        if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return TryParseSegmentName(first, out var firstStart, out var firstEnd) &&
            TryParseSegmentName(second, out var secondStart, out var secondEnd) &&
            string.Equals(firstStart, secondEnd, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(firstEnd, secondStart, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires exactly one '-' with non-blank text on both sides. " 3 - 4 " yields "3" and "4",
    /// while "3-4-5" and "3-" fail.
    /// </summary>
    private static bool TryParseSegmentName(string segmentName, out string fromPoint, out string toPoint)
    {
        fromPoint = string.Empty;
        toPoint = string.Empty;
        if (string.IsNullOrWhiteSpace(segmentName))
        {
            return false;
        }

        var tokens = segmentName.Split('-');
        if (tokens.Length != 2)
        {
            return false;
        }

        fromPoint = tokens[0].Trim();
        toPoint = tokens[1].Trim();
        return !string.IsNullOrWhiteSpace(fromPoint) && !string.IsNullOrWhiteSpace(toPoint);
    }

    /// <summary>
    /// Atan2 takes the X difference first, so 0 points along +Y and angles grow clockwise. (0,0) to
    /// (1,0) gives 90, and (0,0) to (-1,0) gives -90, which is normalised to 270.
    /// </summary>
    private static double SegmentBearing(ScPoint start, ScPoint end)
    {
        return NormalizeAzimuth(Math.Atan2(end.PreciseX - start.PreciseX, end.PreciseY - start.PreciseY) * (180d / Math.PI));
    }

    /// <summary>
    /// Sums the errors of both measured endpoints against one candidate line. A candidate shorter
    /// than 1e-9 gets 1e9, which outweighs any realistic score.
    /// </summary>
    private static double GetEndpointError(ScPoint start, ScPoint end, ScPoint candidateStart, ScPoint candidateEnd)
    {
        var candidateLength = candidateEnd.PreciseX - candidateStart.PreciseX;
        var candidateHeight = candidateEnd.PreciseY - candidateStart.PreciseY;
        var segmentLength = Math.Sqrt((candidateLength * candidateLength) + (candidateHeight * candidateHeight));
        if (segmentLength <= 1e-9)
        {
            return 1e9;
        }

        return EndpointDistance(start, candidateStart, candidateLength, candidateHeight, segmentLength) +
            EndpointDistance(end, candidateStart, candidateLength, candidateHeight, segmentLength);
    }

    /// <summary>
    /// Projects the point onto the candidate's infinite line. It charges perpendicular distance at
    /// 100 per unit and distance past either end at 2000 per unit.
    /// </summary>
    private static double EndpointDistance(ScPoint point, ScPoint candidateStart, double candidateLength, double candidateHeight, double segmentLength)
    {
        var segmentLengthSquared = (candidateLength * candidateLength) + (candidateHeight * candidateHeight);
        if (segmentLengthSquared <= 1e-12)
        {
            return 1e9;
        }

        var deltaX = point.PreciseX - candidateStart.PreciseX;
        var deltaY = point.PreciseY - candidateStart.PreciseY;
        var rawProjection = ((deltaX * candidateLength) + (deltaY * candidateHeight)) / segmentLengthSquared;
        var projection = rawProjection;
        var projectedPoint = new ScPoint(
            candidateStart.PreciseX + (candidateLength * projection),
            candidateStart.PreciseY + (candidateHeight * projection),
            0d);
        var projectionError = ScPoint.PreciseDistance(point, projectedPoint);
        var extensionError = 0d;
        if (rawProjection < 0d)
        {
            extensionError = -rawProjection * segmentLength;
        }
        else if (rawProjection > 1d)
        {
            extensionError = (rawProjection - 1d) * segmentLength;
        }

        // Candidate (0,0) to (10,0) and point (11,0.2): the projection is 1.1, the perpendicular
        // error 0.2 gives 20, and the 1.0 overshoot gives 2000, for a total of 2020.
        return (projectionError * 100d) + (extensionError * 2000d);
    }

    private static double AngularDistance(double first, double second)
    {
        return GeoMath.AngularDifference(first, second);
    }

    /// <summary>
    /// These are the accuracies that have block dictionary lookups in TryGetCorrection.
    /// </summary>
    private static bool RequiresMatchingCorrectionGeometry(string accuracy)
    {
        return accuracy.Equals(StringTable.jF(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jH(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jI(), StringComparison.OrdinalIgnoreCase) ||
            accuracy.Equals(StringTable.jJ(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOppositeDirection(ScPoint measuredStart, ScPoint measuredEnd, ScPoint boundaryStart, ScPoint boundaryEnd)
    {
        var measuredX = measuredEnd.PreciseX - measuredStart.PreciseX;
        var measuredY = measuredEnd.PreciseY - measuredStart.PreciseY;
        var boundaryX = boundaryEnd.PreciseX - boundaryStart.PreciseX;
        var boundaryY = boundaryEnd.PreciseY - boundaryStart.PreciseY;
        return (measuredX * boundaryX) + (measuredY * boundaryY) < 0d;
    }

    /// <summary>
    /// Inverse of ParseBearing: it picks the quadrant pair from the normalised azimuth and measures
    /// degrees from the axis that pairing uses. For example, 200.5 gives the BBT() and BBp() pair
    /// with 20 degrees 30 minutes. Exactly 0, 90, 180 and 270 fall in the lower quadrant.
    /// </summary>
    private static LdcBearingData CreateBearingData(double azimuth)
    {
        azimuth = NormalizeAzimuth(azimuth);
        var degrees = azimuth;
        var ns = StringTable.aHG();
        var ew = StringTable.aHg();

        if (azimuth > 90d && azimuth <= 180d)
        {
            ns = StringTable.BBT();
            ew = StringTable.aHg();
            degrees = 180d - azimuth;
        }
        else if (azimuth > 180d && azimuth <= 270d)
        {
            ns = StringTable.BBT();
            ew = StringTable.BBp();
            degrees = azimuth - 180d;
        }
        else if (azimuth > 270d)
        {
            ns = StringTable.aHG();
            ew = StringTable.BBp();
            degrees = 360d - azimuth;
        }

        var d = (int)Math.Floor(degrees);
        var m = (int)Math.Round((degrees - d) * 60d, MidpointRounding.AwayFromZero);
        // Rounding can reach 60 minutes: 45.9999 gives 59.994, which rounds to 60 and becomes 46
        // degrees 0 minutes.
        if (m == 60)
        {
            d += 1;
            m = 0;
        }

        return new LdcBearingData(
            ns,
            d.ToString(CultureInfo.InvariantCulture),
            m.ToString(CultureInfo.InvariantCulture),
            ew,
            azimuth);
    }

    /// <summary>
    /// The C# remainder keeps the sign of the dividend. -90 gives -90 before the shift to 270, 540
    /// gives 180, and 360 gives 0.
    /// </summary>
    private static double NormalizeAzimuth(double azimuth)
    {
        azimuth %= 360d;
        if (azimuth < 0d)
        {
            return azimuth + 360d;
        }

        return azimuth;
    }

    /// <summary>
    /// Looks up the reversed segment name built with BBk(), while TryParseSegmentName splits the
    /// given name on '-'. A reversed entry without a bearing is returned unchanged.
    /// </summary>
    private static bool TryGetNormalizedBlockCorrection(
        IReadOnlyDictionary<string, LdcCorrectedSegmentData> blockCorrections,
        string segmentName,
        out LdcCorrectedSegmentData correction)
    {
        correction = default;
        if (!TryParseSegmentName(segmentName, out var fromPoint, out var toPoint) ||
            !blockCorrections.TryGetValue(toPoint + StringTable.BBk() + fromPoint, out var reversedCorrection))
        {
            return false;
        }

        correction = reversedCorrection;
        if (!reversedCorrection.HasBearingCorrection || reversedCorrection.Bearing == null)
        {
            return true;
        }

        correction = reversedCorrection;
        // The stored bearing describes the opposite direction, so it is turned 180 degrees. A
        // stored 30 becomes 210, with distance and other fields kept.
        correction = correction with { Bearing = CreateBearingData(reversedCorrection.Bearing.Azimuth + 180d) };
        return true;
    }

    /// <summary>
    /// The bearing is checked only when the correction has one, with 5 passed to
    /// GeoMath.IsWithinTolerance as the tolerance.
    /// </summary>
    private static bool CorrectionMatchesMeasurement(
        LdcCorrectedSegmentData correction,
        double measuredBearing,
        double measuredDistance)
    {
        if (correction.HasBearingCorrection && correction.Bearing != null)
        {
            if (!GeoMath.IsWithinTolerance(correction.Bearing.Azimuth, measuredBearing, 5d))
            {
                return false;
            }
        }

        // A correction without a distance flag, or a measured distance of 0.001 or less, passes on
        // bearing alone.
        if (!correction.HasDistanceCorrection || measuredDistance <= 0.001d)
        {
            return true;
        }

        // The allowed gap is 10% of the measured distance but never below 0.25. Measured 12 allows
        // 1.2, so 13.1 passes; measured 2 allows 0.25.
        var tolerance = Math.Max(0.25, measuredDistance * 0.1d);
        return Math.Abs(measuredDistance - correction.Distance) <= tolerance;
    }
}
