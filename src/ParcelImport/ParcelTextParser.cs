/*
 * Extracts lot corner coordinates and a few header fields from OCR output of a lot document, and
 * returns them as an import result. ParseLotDocument runs several independent extractors over the
 * same input. One reads positioned words; the rest read the plain text as lines, tokens, regex
 * rows and column blocks. Every candidate row they produce goes into one pool. The pool is then
 * narrowed in a fixed order: one row per starting corner, a cut at the best-covered closing
 * corner, and the largest run of nearby corner numbers. All helpers are static, the only shared
 * state is the compiled regexes, and the one side effect is a copy of the raw text written near
 * the source file.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using Localization;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Services.Parcel;
using L = ParcelImport.OcrVisionWord;

namespace ParcelImport;

public sealed class ParcelTextParser
{
    /// <summary>
    /// Smallest absolute value accepted as a coordinate. TryNormalizeCoordinate rejects anything
    /// below it, such as 9999.5, so corner numbers and short figures are not read as northings or
    /// eastings.
    /// </summary>
    private const double MinimumCoordinateMagnitude = 10000.0;

    /// <summary>
    /// Compiled once and shared by every call. The line parsers, TryParseCornerPair,
    /// TryParseCornerWithCoordinate and ParseWithPatterns use it to normalise separators before
    /// matching, and NormalizeLotNumber applies the same table pattern directly.
    /// </summary>
    private static readonly Regex SeparatorRegex = new Regex(StringTable.bPI(), RegexOptions.Compiled);

    /// <summary>
    /// Shape checks for TryParseParts: IntegerTokenRegex gates the integer columns,
    /// CoordinateTokenRegex the strict coordinate columns, and LooseCoordinateRegex the value
    /// columns of the five-part layout.
    /// </summary>
    private static readonly Regex IntegerTokenRegex = new Regex(StringTable.cmP(), RegexOptions.Compiled);

    private static readonly Regex CoordinateTokenRegex = new Regex(StringTable.cmp(), RegexOptions.Compiled);

    private static readonly Regex LooseCoordinateRegex = new Regex(StringTable.cmQ(), RegexOptions.Compiled);

    /// <summary>
    /// Used only by NormalizeLotNumber, to strip a label and then a trailing suffix from the
    /// extracted lot text; both match without regard to case.
    /// </summary>
    private static readonly Regex LotLabelRegex = new Regex(StringTable.cMO(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex LotSuffixRegex = new Regex(StringTable.cMo(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Row patterns for ParseWithPatterns. The capture group numbers passed to
    /// CollectPatternMatches there must stay in step with the groups these patterns define.
    /// </summary>
    private static readonly Regex IndexedPairRowRegex = new Regex(StringTable.cmq(), RegexOptions.Compiled);

    private static readonly Regex PairRowRegex = new Regex(StringTable.cmR(), RegexOptions.Compiled);

    private static readonly Regex SingleCornerRowRegex = new Regex(StringTable.cmr(), RegexOptions.Compiled);

    /// <summary>
    /// Every extractor sees the whole input and may report the same corner more than once or with
    /// different values. Candidates are only pooled here, and the choice between them is left to
    /// the three filtering passes that follow.
    /// </summary>
    public ImportFileParseResult ParseLotDocument(OcrVisionResult visionResult, string sourcePath)
    {
        // Null text is treated as empty, so every text-based extractor below yields nothing.
        string rawText = visionResult.Text ?? string.Empty;
        List<ParsedCoordinate> candidates = new List<ParsedCoordinate>();
        // Order of adding matters only for ties. DeduplicateRows ranks with a stable ordering and
        // takes the first row, so among equally scored rows for one corner, a word-position row
        // wins over text rows added later.
        candidates.AddRange(ParseFromWords(visionResult.Words));
        foreach (string line in SplitLines(rawText))
        {
            if (TryParseLine(line, out var point) && point != null)
            {
                candidates.Add(point);
            }
        }
        candidates.AddRange(ParseWithPatterns(rawText));
        candidates.AddRange(ParseInterleavedLines(rawText));
        candidates.AddRange(ParseSequentialTokens(rawText));
        candidates.AddRange(ParseBlockColumns(rawText));
        candidates.AddRange(ParsePairedLines(rawText));
        // The three passes run in this order. TrimToBestSequence works on To values that
        // DeduplicateRows has already checked with IsConsistentSequence.
        List<ParsedCoordinate> rows = DeduplicateRows(candidates);
        rows = TrimToBestSequence(rows);
        rows = KeepLargestCluster(rows);
        // The raw text is saved on this failure path as well as on the success path below.
        if (rows.Count == 0)
        {
            SaveRawText(sourcePath, rawText);
            return ImportFileParseResult.Failure(StringTable.cMD(), null);
        }
        // Only corners above zero are kept, so a 0-to-1 start row from TryParseFullRow is dropped.
        // Rows are grouped by corner number, the first of each group is kept, and the result is
        // sorted ascending. int.Parse and ParseDouble see only text that has already passed
        // int.TryParse in the where clause, or TryNormalizeCoordinate in the extractors.
        ImportFileLotRecord record = new ImportFileLotRecord
        {
            SourcePath = sourcePath,
            LotNumber = NormalizeLotNumber(ExtractField(rawText, StringTable.CNe())),
            SurveyPlan = ExtractField(rawText, StringTable.bzW()),
            Claimant = ExtractField(rawText, StringTable.bVm()),
            Coordinates = (from candidate in rows
                where int.TryParse(candidate.From, NumberStyles.Integer, CultureInfo.InvariantCulture, out var corner) && corner > 0
                select new ImportFileCoordinateRow
                {
                    CornerNumber = int.Parse(candidate.From, CultureInfo.InvariantCulture),
                    Northing = ParseDouble(candidate.Northing),
                    Easting = ParseDouble(candidate.Easting)
                } into row
                group row by row.CornerNumber into grouping
                select grouping.First() into row
                orderby row.CornerNumber
                select row).ToList()
        };
        // When no lot number can be read from the text, the source file name without its extension
        // is used. For example, a path ending in lot_12.png gives lot_12.
        if (string.IsNullOrWhiteSpace(record.LotNumber))
        {
            record.LotNumber = Path.GetFileNameWithoutExtension(sourcePath) ?? string.Empty;
        }
        // Area needs at least three corners to enclose anything. The absolute value is taken, so a
        // negative result from ComputeArea becomes positive.
        if (record.Coordinates.Count >= 3)
        {
            record.Area = Math.Abs(LotFileImporter.ComputeArea(record.Coordinates));
        }
        SaveRawText(sourcePath, rawText);
        // A second, distinct failure message covers the case where no row yields a positive corner
        // number.
        if (record.Coordinates.Count == 0)
        {
            return ImportFileParseResult.Failure(StringTable.cme(), null);
        }
        return ImportFileParseResult.FromRecords([record], null);
    }

    /// <summary>
    /// Rebuilds table rows from word positions. Words are sorted top to bottom and grouped into
    /// lines by vertical distance, limited to the band between a detected header and footer. Each
    /// line is read either as a full from-to row or as a continuation row that closes the polygon.
    /// Fewer than four words cannot form a full row, so the method returns early.
    /// </summary>
    private static IEnumerable<ParsedCoordinate> ParseFromWords(IReadOnlyList<L> words)
    {
        List<ParsedCoordinate> points = new List<ParsedCoordinate>();
        if (words.Count < 4)
        {
            return points;
        }
        List<L> source = (from word in words
            where !string.IsNullOrWhiteSpace(word.Text)
            orderby word.CenterY, word.CenterX
            select word).ToList();
        if (source.Count < 4)
        {
            return points;
        }
        // Row tolerance scales with typical word height. Heights 4, 8, 10 and 12 give a median of
        // 9 and a tolerance of max(6, 6.75) = 6.75. With no positive heights, Median returns 10
        // and the tolerance is 7.5.
        double medianHeight = Median((from word in source
            select word.Height into height
            where height > 0.0
            select height).ToList());
        double tolerance = Math.Max(6.0, medianHeight * 0.75);
        double headerBottom = FindHeaderBottom(source, tolerance);
        // Only words whose centre lies inside the header-to-footer band are clustered. With no
        // header the band starts at the topmost centre; with no footer it has no lower limit.
        double footerTop = FindFooterTop(source, headerBottom);
        List<List<L>> rows = ClusterRows((from word in source
            where word.CenterY >= headerBottom && word.CenterY <= footerTop
            select word).ToList(), tolerance);
        // previousTo carries the To corner of the last accepted row, so a following row that shows
        // only the closing corner can be linked to it. It starts at -1, which
        // TryParseContinuationRow rejects, so a continuation row cannot be the first row read.
        int previousTo = -1;
        foreach (List<L> row in rows)
        {
            if (TryParseFullRow(row, out var point) && point != null)
            {
                points.Add(point);
                if (int.TryParse(point.To, out var to))
                {
                    previousTo = to;
                }
            }
            else if (TryParseContinuationRow(row, previousTo, out point) && point != null)
            {
                points.Add(point);
                if (int.TryParse(point.To, out var nextTo))
                {
                    previousTo = nextTo;
                }
            }
        }
        return points;
    }

    /// <summary>
    /// Returns the Y coordinate below which table rows start. Words matching the header pattern are
    /// clustered into lines. The line with the most matches of a second pattern wins, and the
    /// topmost line wins ties. The result is that line's lowest Bottom plus a margin of max(2,
    /// tolerance/4), e.g. 2 for a tolerance of 6.75. Without header words, the topmost word centre
    /// is returned, so the later CenterY &gt;= filter keeps every word.
    /// </summary>
    private static double FindHeaderBottom(List<L> columnWords, double tolerance)
    {
        if (columnWords.Count == 0)
        {
            return 0.0;
        }
        List<L> headerWords = columnWords.Where((L word) => Regex.IsMatch(word.Text ?? string.Empty, StringTable.ebp())).ToList();
        if (headerWords.Count == 0)
        {
            return columnWords.Min((L word) => word.CenterY);
        }
        List<L>? headerRow = (from cluster in ClusterRows(headerWords, tolerance)
            orderby cluster.Count((L word) => Regex.IsMatch(word.Text ?? string.Empty, StringTable.ebQ())) descending, cluster.Average((L word) => word.CenterY)
            select cluster).FirstOrDefault();
        if (headerRow != null && headerRow.Count > 0)
        {
            return headerRow.Max((L word) => word.Bottom) + Math.Max(2.0, tolerance * 0.25);
        }
        return columnWords.Min((L word) => word.CenterY);
    }

    /// <summary>
    /// Returns the Top of the highest footer-pattern word whose centre lies strictly below the
    /// header. If there is none it returns double.MaxValue, so the band has no lower limit.
    /// </summary>
    private static double FindFooterTop(List<L> columnWords, double headerBottom)
    {
        if (columnWords.Count == 0)
        {
            return double.MaxValue;
        }
        double footerTop = columnWords.Where((L word) => word.CenterY > headerBottom && Regex.IsMatch(word.Text ?? string.Empty, StringTable.ebq()))
            .Select((L word) => word.Top)
            .DefaultIfEmpty(double.MaxValue)
            .Min();
        if (!double.IsInfinity(footerTop) && footerTop != double.MaxValue)
        {
            return footerTop;
        }
        return double.MaxValue;
    }

    /// <summary>
    /// Greedy single pass. Words are visited top to bottom, and each joins the existing cluster
    /// whose current mean CenterY is closest, if that mean is within the tolerance; otherwise it
    /// starts a new cluster. Means are recomputed on every visit, so a cluster's centre drifts as
    /// words join. The result has each cluster sorted left to right and the clusters sorted top to
    /// bottom.
    /// </summary>
    private static List<List<L>> ClusterRows(List<L> words, double verticalTolerance)
    {
        List<List<L>> clusters = new List<List<L>>();
        foreach (L item in words.OrderBy((L word) => word.CenterY).ThenBy((L word) => word.CenterX))
        {
            List<L>? nearest = clusters.Where((List<L> cluster) => Math.Abs(cluster.Average((L word) => word.CenterY) - item.CenterY) <= verticalTolerance).OrderBy((List<L> cluster) => Math.Abs(cluster.Average((L word) => word.CenterY) - item.CenterY)).FirstOrDefault();
            if (nearest == null)
            {
                clusters.Add(new List<L> { item });
            }
            else
            {
                nearest.Add(item);
            }
        }
        return (from cluster in clusters
            select cluster.OrderBy((L word) => word.CenterX).ToList()).OrderBy((List<L> cluster) => cluster.Average((L word) => word.CenterY)).ToList();
    }

    /// <summary>
    /// Reads a row laid out as from-corner, to-corner, then northing and easting to their right.
    /// Words are taken left to right, and coordinates are accepted only right of the second corner,
    /// so values to its left are ignored.
    /// </summary>
    private static bool TryParseFullRow(List<L> rowWords, out ParsedCoordinate? point)
    {
        point = null;
        if (rowWords.Count < 4)
        {
            return false;
        }
        var tokens = rowWords.OrderBy((L word) => word.CenterX).Select((L word) =>
        {
            bool isInteger = TryParseCornerToken(word.Text, out int integerValue);
            bool isCoordinate = TryNormalizeCoordinate(word.Text, out string? coordinateValue);
            return new { Word = word, IsInteger = isInteger, IntegerValue = integerValue, IsCoordinate = isCoordinate, CoordinateValue = coordinateValue };
        }).ToList();
        // Corners are the first two integer tokens from the left that lie in 0 to 999, so large
        // integers cannot be picked as corners.
        var corners = tokens.Where(token => token.IsInteger && IsValidCornerNumber(token.IntegerValue.ToString(CultureInfo.InvariantCulture))).Take(2).ToList();
        if (corners.Count < 2)
        {
            return false;
        }
        var coordinates = tokens.Where(token => token.IsCoordinate && token.Word.CenterX > corners[1].Word.CenterX).Take(2).ToList();
        if (coordinates.Count < 2)
        {
            return false;
        }
        int from = corners[0].IntegerValue;
        int to = corners[1].IntegerValue;
        // Accepted steps are next corner (3 to 4), closing (7 to 1) and start (0 to 1). Any other
        // step, such as 2 to 5, rejects the row.
        bool isNext = to == from + 1;
        bool isClosing = from > 1 && to == 1;
        bool isStart = from == 0 && to == 1;
        if (!isNext && !isClosing && !isStart)
        {
            return false;
        }
        string northing = coordinates[0].CoordinateValue ?? string.Empty;
        string easting = coordinates[1].CoordinateValue ?? string.Empty;
        // A northing and easting that AreNearlyEqual reports as equal reject the row. For example,
        // 500010 and 503000 lie within the 5000 floor.
        if (AreNearlyEqual(northing, easting))
        {
            return false;
        }
        point = new ParsedCoordinate(from.ToString(CultureInfo.InvariantCulture), to.ToString(CultureInfo.InvariantCulture), northing, easting);
        return true;
    }

    /// <summary>
    /// Handles a row whose from-corner is absent. With previousTo = 6 and a row holding 1 followed
    /// by two coordinates, it yields 6 to the StringTable.JL() marker with those values. The first
    /// integer token equal to 1 anchors the row, and only coordinates after it are used.
    /// </summary>
    private static bool TryParseContinuationRow(List<L> rowWords, int previousTo, out ParsedCoordinate? point)
    {
        point = null;
        if (rowWords.Count < 3 || previousTo <= 1)
        {
            return false;
        }
        var tokens = rowWords.OrderBy((L word) => word.CenterX).Select((L word) =>
        {
            bool isInteger = TryParseCornerToken(word.Text, out int integerValue);
            bool isCoordinate = TryNormalizeCoordinate(word.Text, out string? coordinateValue);
            return new { IsInteger = isInteger, IntegerValue = integerValue, IsCoordinate = isCoordinate, CoordinateValue = coordinateValue };
        }).ToList();
        int firstCornerIndex = tokens.FindIndex(token => token.IsInteger && token.IntegerValue == 1);
        if (firstCornerIndex < 0)
        {
            return false;
        }
        List<string> coordinates = tokens.Skip(firstCornerIndex + 1).Where(token => token.IsCoordinate).Select(token => token.CoordinateValue ?? string.Empty).Take(2)
            .ToList();
        if (coordinates.Count < 2 || AreNearlyEqual(coordinates[0], coordinates[1]))
        {
            return false;
        }
        point = new ParsedCoordinate(previousTo.ToString(CultureInfo.InvariantCulture), StringTable.JL(), coordinates[0], coordinates[1]);
        return true;
    }

    /// <summary>
    /// Cleans the token, checks it against a table integer pattern, then parses it with the
    /// invariant culture. value stays -1 only when the pattern check fails, because int.TryParse
    /// sets 0 on its own failure.
    /// </summary>
    private static bool TryParseCornerToken(string? token, out int value)
    {
        value = -1;
        string input = CleanToken(token);
        return Regex.IsMatch(input, StringTable.cmF()) && int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Reads one text line as a row. Two table strings are replaced by the separator text and
    /// separators are normalised. Lines whose lower-case form contains or starts with certain table
    /// strings are skipped. The rest is tried as a comma-separated list and then as a
    /// space-separated one.
    /// </summary>
    private static bool TryParseLine(string line, out ParsedCoordinate? point)
    {
        point = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }
        string input = CleanToken(line.Replace(StringTable.Bbd(), StringTable.bDQ()).Replace(StringTable.CachedText12631(), StringTable.bDQ()));
        input = SeparatorRegex.Replace(input, StringTable.bDQ()).Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        string lowered = input.ToLowerInvariant();
        if (lowered.Contains(StringTable.bVu()) || lowered.Contains(StringTable.bVV()) || lowered.StartsWith(StringTable.CachedString12832()) || lowered.StartsWith(StringTable.CBl()))
        {
            return false;
        }
        // If the comma split yields a layout that TryParseParts accepts, the space split is never
        // tried.
        if (TryParseParts(input.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(CleanToken)
                .Where((string item) => !string.IsNullOrWhiteSpace(item))
                .ToArray(), out point))
        {
            return true;
        }
        return TryParseParts(input.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(CleanToken)
            .Where((string item) => !string.IsNullOrWhiteSpace(item))
            .ToArray(), out point);
    }

    /// <summary>
    /// Tries three layouts, longest first, so a row matching several is read with the most columns.
    /// Five or more parts: an ignored leading integer, then from, to, northing, easting. Four or
    /// more: from, to, northing, easting. Three or more: corner, northing, easting, with an empty
    /// To. Every corner must be 0 to 999 and every value must normalise.
    /// </summary>
    private static bool TryParseParts(string[] parts, out ParsedCoordinate? point)
    {
        point = null;
        if (parts.Length < 3)
        {
            return false;
        }
        // The five-part layout uses the looser coordinate check for its values; parts beyond the
        // fifth are ignored.
        if (parts.Length >= 5 && IsIntegerText(parts[0]) && IsIntegerText(parts[1]) && IsIntegerText(parts[2]) && IsLooseCoordinateText(parts[3]) && IsLooseCoordinateText(parts[4]) && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var from) && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var to) && TryNormalizeCoordinate(parts[3], out var northing) && TryNormalizeCoordinate(parts[4], out var easting) && IsValidCornerNumber(from.ToString(CultureInfo.InvariantCulture)) && IsValidCornerNumber(to.ToString(CultureInfo.InvariantCulture)))
        {
            point = new ParsedCoordinate(from.ToString(CultureInfo.InvariantCulture), to.ToString(CultureInfo.InvariantCulture), northing, easting);
            return true;
        }
        if (parts.Length >= 4 && IsIntegerText(parts[0]) && IsIntegerText(parts[1]) && IsCoordinateText(parts[2]) && IsCoordinateText(parts[3]) && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pairFrom) && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pairTo) && TryNormalizeCoordinate(parts[2], out var pairNorthing) && TryNormalizeCoordinate(parts[3], out var pairEasting) && IsValidCornerNumber(pairFrom.ToString(CultureInfo.InvariantCulture)) && IsValidCornerNumber(pairTo.ToString(CultureInfo.InvariantCulture)))
        {
            point = new ParsedCoordinate(pairFrom.ToString(CultureInfo.InvariantCulture), pairTo.ToString(CultureInfo.InvariantCulture), pairNorthing, pairEasting);
            return true;
        }
        if (parts.Length >= 3 && IsIntegerText(parts[0]) && IsCoordinateText(parts[1]) && IsCoordinateText(parts[2]) && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var corner) && TryNormalizeCoordinate(parts[1], out var cornerNorthing) && TryNormalizeCoordinate(parts[2], out var cornerEasting) && IsValidCornerNumber(corner.ToString(CultureInfo.InvariantCulture)))
        {
            // A bare corner row gets an empty To. IsConsistentSequence accepts it but
            // ScoreSequence rates it 0, so it loses to any consistent from-to row for the same
            // corner.
            point = new ParsedCoordinate(corner.ToString(CultureInfo.InvariantCulture), string.Empty, cornerNorthing, cornerEasting);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs regex row patterns over the whole text after two table strings and the separators are
    /// replaced. The non-short-circuit | makes both the indexed and plain pair patterns run even
    /// when the first finds rows. The single-corner pattern runs only when neither found any.
    /// </summary>
    private static IEnumerable<ParsedCoordinate> ParseWithPatterns(string text)
    {
        List<ParsedCoordinate> points = new List<ParsedCoordinate>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return points;
        }
        string input = SeparatorRegex.Replace(text.Replace(StringTable.bMp(), StringTable.bDQ()).Replace(StringTable.bjk(), StringTable.bDQ()), StringTable.bDQ()).Trim();
        if (!(CollectPatternMatches(input, IndexedPairRowRegex, 2, 3, 4, 5, points) | CollectPatternMatches(input, PairRowRegex, 1, 2, 3, 4, points)))
        {
            CollectPatternMatches(input, SingleCornerRowRegex, 1, -1, 2, 3, points);
        }
        return points;
    }

    /// <summary>
    /// Adds one row per match whose corner groups parse to 0 through 999 and whose northing and
    /// easting groups normalise. A toGroup of -1 gives an empty To. Returns whether at least one
    /// row was added, not whether any match occurred.
    /// </summary>
    private static bool CollectPatternMatches(string text, Regex regex, int fromGroup, int toGroup, int northingGroup, int eastingGroup, List<ParsedCoordinate> results)
    {
        bool found = false;
        foreach (Match match in regex.Matches(text))
        {
            // Matches whose group count does not pass eastingGroup are skipped, so the group
            // lookups below stay in range.
            if (!match.Success || match.Groups.Count <= eastingGroup || !int.TryParse(match.Groups[fromGroup].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var from) || !IsValidCornerNumber(from.ToString(CultureInfo.InvariantCulture)))
            {
                continue;
            }
            string to = string.Empty;
            if (toGroup > 0 && match.Groups.Count > toGroup)
            {
                if (!int.TryParse(match.Groups[toGroup].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var toValue) || !IsValidCornerNumber(toValue.ToString(CultureInfo.InvariantCulture)))
                {
                    continue;
                }
                to = toValue.ToString(CultureInfo.InvariantCulture);
            }
            if (TryNormalizeCoordinate(match.Groups[northingGroup].Value, out var northing) && TryNormalizeCoordinate(match.Groups[eastingGroup].Value, out var easting))
            {
                results.Add(new ParsedCoordinate(from.ToString(CultureInfo.InvariantCulture), to, northing, easting));
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Handles a layout where a column of from-to lines is followed by a block of coordinate
    /// values. From each start line it collects a run of at least three consecutive pairs, such as
    /// 1 2, 2 3, 3 4. It then reads up to three values per corner from the lines after the run and
    /// pairs them off in order.
    /// </summary>
    private static IEnumerable<ParsedCoordinate> ParseBlockColumns(string text)
    {
        List<ParsedCoordinate> points = new List<ParsedCoordinate>();
        List<string> lines = SplitLines(text).ToList();
        if (lines.Count < 8)
        {
            return points;
        }
        // Every start index is tried, so a run 1-2 to 4-5 beginning at line i is also seen from
        // line i+1 as 2-3 to 4-5. DeduplicateRows later resolves the duplicate rows this yields.
        for (int i = 0; i <= lines.Count - 8; i++)
        {
            List<(int From, int To)> corners = new List<(int From, int To)>();
            int index = i;
            // The run extends while each line is a pair like 4 5 whose from is one more than the
            // previous from; the first line that breaks this ends the run.
            while (index < lines.Count && TryParseCornerPair(lines[index], out var from, out var to) && from > 0 && to == from + 1 && (corners.Count <= 0 || from == corners[corners.Count - 1].From + 1))
            {
                corners.Add((from, to));
                index++;
            }
            if (corners.Count < 3)
            {
                continue;
            }
            List<string> values = new List<string>();
            // Value collection stops at any of these: a line matching the table stop pattern, a
            // new corner pair once values have started, corners × 3 values, or 60 lines past the
            // run.
            int lastIndex = Math.Min(lines.Count - 1, index + 60);
            for (int j = index; j <= lastIndex && values.Count < corners.Count * 3; j++)
            {
                if (Regex.IsMatch(lines[j] ?? string.Empty, StringTable.cmf(), RegexOptions.IgnoreCase) || (values.Count > 0 && TryParseCornerPair(lines[j], out _, out _)))
                {
                    break;
                }
                if (TryNormalizeCoordinate(lines[j], out var value))
                {
                    values.Add(value);
                }
            }
            List<(string Northing, string Easting)> pairs = new List<(string Northing, string Easting)>();
            // Pairing walks the values two at a time. When the first two are nearly equal and the
            // third is not, the second is skipped. For example, 500010.2, 500011.0, 3200400.5
            // become the pair (500010.2, 3200400.5), and the walk advances by three. A pair that
            // is still nearly equal is dropped without a row.
            int position = 0;
            while (position < values.Count - 1 && pairs.Count < corners.Count)
            {
                string northing = values[position];
                string easting = values[position + 1];
                if (AreNearlyEqual(northing, easting) && position + 2 < values.Count && !AreNearlyEqual(northing, values[position + 2]))
                {
                    easting = values[position + 2];
                    position += 3;
                }
                else
                {
                    position += 2;
                }
                if (!AreNearlyEqual(northing, easting))
                {
                    pairs.Add((northing, easting));
                }
            }
            // The block is used only if every corner got a pair; pairs are matched to corners by
            // position.
            if (pairs.Count < corners.Count)
            {
                continue;
            }
            for (int k = 0; k < corners.Count; k++)
            {
                points.Add(new ParsedCoordinate(corners[k].From.ToString(CultureInfo.InvariantCulture), corners[k].To.ToString(CultureInfo.InvariantCulture), pairs[k].Northing, pairs[k].Easting));
            }
        }
        return points;
    }

    /// <summary>
    /// Handles a layout where each from-to line is followed, within twelve lines, by its northing
    /// and easting on separate lines. Only next-corner pairs with from above zero start a row, so
    /// closing pairs are not read here. Scanning stops at a stop-pattern line, or at another corner
    /// pair before any value.
    /// </summary>
    private static IEnumerable<ParsedCoordinate> ParsePairedLines(string text)
    {
        List<ParsedCoordinate> points = new List<ParsedCoordinate>();
        List<string> lines = SplitLines(text).ToList();
        if (lines.Count < 4)
        {
            return points;
        }
        for (int i = 0; i <= lines.Count - 3; i++)
        {
            if (!TryParseCornerPair(lines[i], out var from, out var to) || from <= 0 || to != from + 1)
            {
                continue;
            }
            List<string> values = new List<string>();
            int lastIndex = Math.Min(lines.Count - 1, i + 12);
            for (int j = i + 1; j <= lastIndex && values.Count < 2; j++)
            {
                if (values.Count == 0 && TryParseCornerPair(lines[j], out _, out _))
                {
                    break;
                }
                if (Regex.IsMatch(lines[j] ?? string.Empty, StringTable.cmG(), RegexOptions.IgnoreCase))
                {
                    break;
                }
                if (TryNormalizeCoordinate(lines[j], out var value))
                {
                    values.Add(value);
                }
            }
            // The first two values are used only if AreNearlyEqual finds them different.
            if (values.Count >= 2 && !AreNearlyEqual(values[0], values[1]))
            {
                points.Add(new ParsedCoordinate(from.ToString(CultureInfo.InvariantCulture), to.ToString(CultureInfo.InvariantCulture), values[0], values[1]));
            }
        }
        return points;
    }

    private static IEnumerable<ParsedCoordinate> ParseInterleavedLines(string text)
    {
        List<ParsedCoordinate> points = new List<ParsedCoordinate>();
        List<string> lines = SplitLines(text).ToList();
        if (lines.Count < 8)
        {
            return points;
        }
        for (int i = 0; i <= lines.Count - 7; i++)
        {
            if (!TryParseIntegerToken(lines[i], out var from) || !TryParseIntegerToken(lines[i + 1], out var to) || to != from + 1 || !TryNormalizeCoordinate(lines[i + 2], out var northing) || !TryParseIntegerToken(lines[i + 3], out var closingFrom) || closingFrom != to || !TryParseIntegerToken(lines[i + 4], out var closingTo) || closingTo != 1 || !TryNormalizeCoordinate(lines[i + 5], out var closingNorthing))
            {
                continue;
            }
            List<string> eastings = new List<string>();
            int lastIndex = Math.Min(lines.Count - 1, i + 16);
            for (int j = i + 6; j <= lastIndex && eastings.Count < 2; j++)
            {
                // A stop-pattern line ends the search for eastings.
                if (Regex.IsMatch(lines[j] ?? string.Empty, StringTable.cmg(), RegexOptions.IgnoreCase))
                {
                    break;
                }
                if (TryNormalizeCoordinate(lines[j], out var value) && !AreNearlyEqual(northing, value) && !AreNearlyEqual(closingNorthing, value))
                {
                    eastings.Add(value);
                }
            }
            if (eastings.Count >= 2)
            {
                points.Add(new ParsedCoordinate(from.ToString(CultureInfo.InvariantCulture), to.ToString(CultureInfo.InvariantCulture), northing, eastings[0]));
                points.Add(new ParsedCoordinate(closingFrom.ToString(CultureInfo.InvariantCulture), StringTable.JL(), closingNorthing, eastings[1]));
            }
        }
        return points;
    }

    /// <summary>
    /// Treats each line as one token and reads corner, next corner, northing and easting from
    /// nearby tokens, allowing other tokens between them. A corner is skipped when the token just
    /// before it is corner - 1. So in 3, 4, N, E, the 4 that serves as the next corner of 3 does
    /// not also start a row of its own.
    /// </summary>
    private static IEnumerable<ParsedCoordinate> ParseSequentialTokens(string text)
    {
        List<ParsedCoordinate> points = new List<ParsedCoordinate>();
        List<string> tokens = SplitLines(text).ToList();
        if (tokens.Count < 4)
        {
            return points;
        }
        for (int i = 0; i <= tokens.Count - 4; i++)
        {
            if (TryParseIntegerToken(tokens[i], out var corner) && corner > 0 && IsValidCornerNumber(corner.ToString(CultureInfo.InvariantCulture)) && !FollowsPreviousCorner(tokens, i, corner) && TryReadCornerAndNorthing(tokens, i + 1, corner, out var nextCorner, out var northing, out var northingIndex))
            {
                // The easting is the first coordinate after the northing that is not nearly equal
                // to it, searched within ten tokens. With northingIndex 5, tokens 6 through 16 are
                // searched.
                int eastingIndex = FindCoordinateIndex(tokens, northingIndex + 1, 10, northing);
                if (eastingIndex >= 0 && TryNormalizeCoordinate(tokens[eastingIndex], out var easting) && !AreNearlyEqual(northing, easting))
                {
                    points.Add(new ParsedCoordinate(corner.ToString(CultureInfo.InvariantCulture), nextCorner.ToString(CultureInfo.InvariantCulture), northing, easting));
                }
            }
        }
        return points;
    }

    /// <summary>
    /// Reads the token at index either as a corner and coordinate on the same line, or as a lone
    /// next corner followed within six tokens by a coordinate. Both paths require IsNextCorner. On
    /// success, coordinateIndex points at the token holding the northing, which the caller uses to
    /// search for the easting.
    /// </summary>
    private static bool TryReadCornerAndNorthing(List<string> tokens, int index, int corner, out int cornerFrom, [NotNullWhen(true)] out string? northing, out int coordinateIndex)
    {
        cornerFrom = -1;
        northing = null;
        coordinateIndex = -1;
        if (index >= tokens.Count)
        {
            return false;
        }
        // The combined corner-plus-coordinate form on one line is tried first.
        if (TryParseCornerWithCoordinate(tokens[index], out var nextCorner, out var coordinate) && IsNextCorner(corner, nextCorner))
        {
            cornerFrom = nextCorner;
            northing = coordinate;
            coordinateIndex = index;
            return true;
        }
        if (!TryParseIntegerToken(tokens[index], out var value) || !IsNextCorner(corner, value))
        {
            return false;
        }
        int foundIndex = FindCoordinateIndex(tokens, index + 1, 6, null);
        if (foundIndex < 0 || !TryNormalizeCoordinate(tokens[foundIndex], out var foundCoordinate))
        {
            return false;
        }
        cornerFrom = value;
        northing = foundCoordinate;
        coordinateIndex = foundIndex;
        return true;
    }

    /// <summary>
    /// Drops rows that have a corner outside 0 to 999, blank values or an inconsistent step, then
    /// keeps one row per From. Ranking is by highest ScoreSequence, then a valid To, then the most
    /// decimal digits across both values. For corner 4, a 4-5 row beats a 4-1 row. Between two 4-5
    /// rows, the one with 500010.25 beats 500010.2. The result is sorted by corner number.
    /// </summary>
    private static List<ParsedCoordinate> DeduplicateRows(IEnumerable<ParsedCoordinate> rows)
    {
        return (from row in rows
            where row != null && IsValidCornerNumber(row.From) && !string.IsNullOrWhiteSpace(row.Northing) && !string.IsNullOrWhiteSpace(row.Easting) && IsConsistentSequence(row)
            group row by row.From into grouping
            select grouping.OrderByDescending(ScoreSequence)
                .ThenByDescending((ParsedCoordinate candidate) => IsValidCornerNumber(candidate.To) ? 1 : 0)
                .ThenByDescending((ParsedCoordinate candidate) => CountDecimals(candidate.Northing) + CountDecimals(candidate.Easting))
                .First() into row
            orderby ParseOrMax(row.From)
            select row).ToList();
    }

    /// <summary>
    /// Uses closing rows, from a corner above 1 to the StringTable.JL() marker, to decide where the
    /// polygon ends. For each closing corner c, coverage counts rows with corners 1 through c, and
    /// the ratio is coverage / c.
    /// </summary>
    private static List<ParsedCoordinate> TrimToBestSequence(List<ParsedCoordinate> rows)
    {
        if (rows.Count == 0)
        {
            return rows;
        }
        List<ParsedCoordinate> sorted = (from row in rows
            where int.TryParse(row.From, out var corner) && corner > 0
            orderby ParseOrMax(row.From)
            select row).ToList();
        List<(int MaxCorner, int Coverage, int Span, double CoverageRatio)> candidates = sorted
            .Where((ParsedCoordinate row) => int.TryParse(row.From, out var corner) && corner > 1 && string.Equals((row.To ?? string.Empty).Trim(), StringTable.JL(), StringComparison.Ordinal))
            .Select((ParsedCoordinate row) =>
            {
                int maxCorner = int.Parse(row.From, CultureInfo.InvariantCulture);
                int span = Math.Max(1, maxCorner);
                int coverage = sorted.Count((ParsedCoordinate candidate) => int.TryParse(candidate.From, out var corner) && corner >= 1 && corner <= maxCorner);
                return (maxCorner, coverage, span, (double)coverage / (double)span);
            })
            .ToList();
        // Without any closing row there is nothing to cut at, so the positive-corner rows are
        // returned in order.
        if (candidates.Count == 0)
        {
            return sorted;
        }
        (int MaxCorner, int Coverage, int Span, double CoverageRatio) best = (from candidate in candidates
            where candidate.CoverageRatio >= 0.85
            orderby candidate.CoverageRatio descending, candidate.Coverage descending, candidate.MaxCorner
            select candidate).FirstOrDefault();
        // The chosen closing corner needs a ratio of at least 0.85, preferring a higher ratio,
        // then more coverage, then the smaller corner. With corners 1 to 10 present except 4, plus
        // a closing row at 10, coverage 9 over span 10 gives 0.9, and rows past 10 are cut. If
        // none qualifies, the default tuple has MaxCorner 0. This branch then drops every closing
        // row, or returns all rows if that would leave none.
        if (best.MaxCorner <= 0)
        {
            HashSet<int> closingCorners = new HashSet<int>();
            foreach (int corner in candidates.Select(candidate => candidate.MaxCorner))
            {
                closingCorners.Add(corner);
            }
            List<ParsedCoordinate> filtered = sorted.Where((ParsedCoordinate row) =>
            {
                if (int.TryParse(row.From, out var corner) && closingCorners.Contains(corner))
                {
                    return !string.Equals((row.To ?? string.Empty).Trim(), StringTable.JL(), StringComparison.Ordinal);
                }
                return true;
            }).ToList();
            if (filtered.Count <= 0)
            {
                return sorted;
            }
            return filtered;
        }
        // Rows with corners up to the chosen closing corner are kept, including the closing row
        // itself.
        return sorted.Where((ParsedCoordinate row) => int.TryParse(row.From, out var corner) && corner <= best.MaxCorner).ToList();
    }

    /// <summary>
    /// Splits the distinct positive corner numbers into runs, and keeps rows from the run with most
    /// corners; the lower-starting run wins ties. For example, 1, 2, 3, 5, 6, 20, 21 gives runs 1–6
    /// and 20–21, so corners 20 and 21 are dropped. With fewer than three rows or corners, or only
    /// one run, the input comes back unchanged.
    /// </summary>
    private static List<ParsedCoordinate> KeepLargestCluster(List<ParsedCoordinate> rows)
    {
        if (rows.Count < 3)
        {
            return rows;
        }
        List<int> corners = (from corner in rows.Select((ParsedCoordinate row) => int.TryParse(row.From, out var value) ? value : -1).Where((int corner) => corner > 0).Distinct()
            orderby corner
            select corner).ToList();
        if (corners.Count < 3)
        {
            return rows;
        }
        List<List<int>> clusters = new List<List<int>>();
        List<int> current = new List<int> { corners[0] };
        for (int i = 1; i < corners.Count; i++)
        {
            // A gap of more than three starts a new run: 5 then 9 splits, 5 then 8 does not.
            if (corners[i] - corners[i - 1] > 3)
            {
                clusters.Add(current);
                current = new List<int>();
            }
            current.Add(corners[i]);
        }
        clusters.Add(current);
        if (clusters.Count <= 1)
        {
            return rows;
        }
        HashSet<int> keptCorners = new HashSet<int>();
        foreach (int corner in (from cluster in clusters
            orderby cluster.Count descending, cluster.First()
            select cluster).First())
        {
            keptCorners.Add(corner);
        }
        List<ParsedCoordinate> kept = rows.Where((ParsedCoordinate row) => int.TryParse(row.From, out var value) && keptCorners.Contains(value)).ToList();
        if (kept.Count <= 0)
        {
            return rows;
        }
        return kept;
    }

    /// <summary>
    /// Matches a whole line against a two-group table pattern after separator normalisation.
    /// Succeeds only when both groups parse and lie in 0 to 999. It does not check how the two
    /// numbers relate; callers do that.
    /// </summary>
    private static bool TryParseCornerPair(string? token, out int fromValue, out int cornerValue)
    {
        fromValue = -1;
        cornerValue = -1;
        Match match = Regex.Match(SeparatorRegex.Replace((token ?? string.Empty).Trim(), StringTable.bDQ()), StringTable.cmH());
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out fromValue) && int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out cornerValue) && IsValidCornerNumber(fromValue.ToString(CultureInfo.InvariantCulture)) && IsValidCornerNumber(cornerValue.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Works like TryParseCornerPair, but the second group must normalise as a coordinate; returns
    /// the corner and the normalised coordinate text.
    /// </summary>
    private static bool TryParseCornerWithCoordinate(string? token, out int fromValue, [NotNullWhen(true)] out string? coordinate)
    {
        fromValue = -1;
        coordinate = null;
        Match match = Regex.Match(SeparatorRegex.Replace((token ?? string.Empty).Trim(), StringTable.bDQ()), StringTable.cmh());
        if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out fromValue) || !IsValidCornerNumber(fromValue.ToString(CultureInfo.InvariantCulture)))
        {
            return false;
        }
        return TryNormalizeCoordinate(match.Groups[2].Value, out coordinate);
    }

    /// <summary>
    /// Behaves exactly like TryParseCornerToken; the text-line parsers call this one.
    /// </summary>
    private static bool TryParseIntegerToken(string? token, out int value)
    {
        value = -1;
        string input = CleanToken(token);
        return Regex.IsMatch(input, StringTable.cmF()) && int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// From 3 accepts 4; from 6 accepts 7 or 1; from 1 accepts only 2, since a closing step needs
    /// from above 1.
    /// </summary>
    private static bool IsNextCorner(int from, int corner)
    {
        return corner == from + 1 || (from > 1 && corner == 1);
    }

    /// <summary>
    /// Scans from fromIndex through fromIndex + horizon, clipped to the list end, for the first
    /// token that normalises as a coordinate and is not nearly equal to notNearbyTo. A null or
    /// blank notNearbyTo disables that check. A stop-pattern token, or reaching the end, gives -1.
    /// A negative horizon is treated as 0.
    /// </summary>
    private static int FindCoordinateIndex(List<string> tokens, int fromIndex, int horizon, string? notNearbyTo)
    {
        int lastIndex = Math.Min(tokens.Count - 1, fromIndex + Math.Max(0, horizon));
        for (int i = fromIndex; i <= lastIndex; i++)
        {
            if (Regex.IsMatch(tokens[i] ?? string.Empty, StringTable.cmg(), RegexOptions.IgnoreCase))
            {
                return -1;
            }
            if (TryNormalizeCoordinate(tokens[i], out var coordinate))
            {
                if (string.IsNullOrWhiteSpace(notNearbyTo) || !AreNearlyEqual(notNearbyTo, coordinate))
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// True when the token just before index parses as expectedFrom - 1. Returns false for index 0
    /// or for expectedFrom of 1 or less, so corners 0 and 1 are never skipped by this check.
    /// </summary>
    private static bool FollowsPreviousCorner(List<string> tokens, int index, int expectedFrom)
    {
        if (index <= 0 || index >= tokens.Count || expectedFrom <= 1)
        {
            return false;
        }
        if (!TryParseIntegerToken(tokens[index - 1], out var value))
        {
            return false;
        }
        return value == expectedFrom - 1;
    }

    /// <summary>
    /// Removes the StringTable.bMp() text, splits on newline dropping empty pieces, then trims each
    /// piece. Because trimming follows the split, a line of only spaces comes back as an empty
    /// string instead of being removed.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            return from item in text.Replace(StringTable.bMp(), string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                select item.Trim();
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Trims whitespace, then any run of |, ;, : and , from both ends. Whitespace exposed by the
    /// second trim stays: "| 12" becomes " 12".
    /// </summary>
    private static string CleanToken(string? token)
    {
        return (token ?? string.Empty).Trim().Trim(new char[4] { '|', ';', ':', ',' });
    }

    private static bool IsIntegerText(string value)
    {
        return IntegerTokenRegex.IsMatch(CleanToken(value));
    }

    private static bool IsCoordinateText(string value)
    {
        return CoordinateTokenRegex.IsMatch(CleanToken(value));
    }

    /// <summary>
    /// Turns a token into invariant numeric text. After cleaning, it applies two table replacements
    /// and one pattern removal, then handles commas by the mix of dots and commas. With a dot and
    /// any comma, or with no dot and several commas, StringTable.BBj() text is removed. With no dot
    /// and exactly one comma, it is replaced by StringTable.aRH() text.
    /// </summary>
    private static bool TryNormalizeCoordinate(string? token, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        string text = CleanToken(token);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        text = text.Replace(StringTable.aRh(), StringTable.n(), StringComparison.Ordinal).Replace(StringTable.cmI(), StringTable.n(), StringComparison.Ordinal);
        text = Regex.Replace(text, StringTable.cmi(), string.Empty);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        bool hasDot = text.Contains('.', StringComparison.Ordinal);
        int commaCount = text.Count((char character) => character == ',');
        if (hasDot && commaCount > 0)
        {
            text = text.Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal);
        }
        else if (!hasDot && commaCount == 1)
        {
            text = text.Replace(StringTable.BBj(), StringTable.aRH(), StringComparison.Ordinal);
        }
        else if (!hasDot && commaCount > 1)
        {
            text = text.Replace(StringTable.BBj(), string.Empty, StringComparison.Ordinal);
        }
        // Leading and trailing dots and commas are stripped before the final checks.
        text = text.Trim('.', ',');
        // The result must match a final table pattern, parse as a double and have magnitude at
        // least 10000. For example, 10000 passes, 9999.99 fails, and negative values are judged by
        // absolute value.
        if (!Regex.IsMatch(text, StringTable.cmJ()) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) || Math.Abs(result) < MinimumCoordinateMagnitude)
        {
            return false;
        }
        normalized = text;
        return true;
    }

    /// <summary>
    /// Requires both the loose pattern and full normalisation, so the loose shape alone never
    /// admits a value.
    /// </summary>
    private static bool IsLooseCoordinateText(string value)
    {
        string text = CleanToken(value);
        return LooseCoordinateRegex.IsMatch(text) && TryNormalizeCoordinate(text, out _);
    }

    /// <summary>
    /// Tolerance is the larger of 5000 and 1% of the larger magnitude. 500000 and 504000 differ by
    /// 4000 ≤ 5000, so they count as equal. 2000000 and 2015000 differ by 15000 ≤ 20000, so they
    /// are equal too; 500000 and 3200000 are not. Input that does not parse counts as not equal.
    /// </summary>
    private static bool AreNearlyEqual(string left, string right)
    {
        if (!double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var leftValue) || !double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rightValue))
        {
            return false;
        }
        double tolerance = Math.Max(5000.0, Math.Max(Math.Abs(leftValue), Math.Abs(rightValue)) * 0.01);
        return Math.Abs(leftValue - rightValue) <= tolerance;
    }

    /// <summary>
    /// Accepts 0 to 999 inclusive; "1000", "-1", null and non-numeric text are rejected.
    /// </summary>
    private static bool IsValidCornerNumber(string? value)
    {
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result >= 0)
        {
            return result <= 999;
        }
        return false;
    }

    /// <summary>
    /// An empty To passes. Otherwise To must be From + 1, or exactly 1 when From is above 1. For
    /// example, 4-5 and 9-1 pass, while 1-1, 0-2, 3-7 and a non-numeric To fail.
    /// </summary>
    private static bool IsConsistentSequence(ParsedCoordinate row)
    {
        if (!int.TryParse(row.From, NumberStyles.Integer, CultureInfo.InvariantCulture, out var from))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(row.To))
        {
            return true;
        }
        if (!int.TryParse(row.To, NumberStyles.Integer, CultureInfo.InvariantCulture, out var to))
        {
            return false;
        }
        if (to != from + 1)
        {
            if (from > 1)
            {
                return to == 1;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Next-corner rows score 2 and closing rows 1. Bare rows, non-numeric values and other steps
    /// score 0. DeduplicateRows uses this to rank rows for the same corner.
    /// </summary>
    private static int ScoreSequence(ParsedCoordinate row)
    {
        if (!int.TryParse(row.From, NumberStyles.Integer, CultureInfo.InvariantCulture, out var from) || string.IsNullOrWhiteSpace(row.To) || !int.TryParse(row.To, NumberStyles.Integer, CultureInfo.InvariantCulture, out var to))
        {
            return 0;
        }
        if (to == from + 1)
        {
            return 2;
        }
        if (from <= 1 || to != 1)
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// Counts characters after the first dot: "500010.25" gives 2; "500010." and "500010" give 0.
    /// </summary>
    private static int CountDecimals(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }
        int dotIndex = value.IndexOf('.');
        if (dotIndex >= 0 && dotIndex < value.Length - 1)
        {
            return value.Length - dotIndex - 1;
        }
        return 0;
    }

    /// <summary>
    /// Corner text that does not parse sorts after every real corner.
    /// </summary>
    private static int ParseOrMax(string value)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result))
        {
            return int.MaxValue;
        }
        return result;
    }

    /// <summary>
    /// Throws on text that is not a number. Its callers pass only values produced by
    /// TryNormalizeCoordinate.
    /// </summary>
    private static double ParseDouble(string value)
    {
        return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An empty list gives 10.0. An even count averages the two middle values: 3, 5, 7, 20 gives 6.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0)
        {
            return 10.0;
        }
        List<double> sorted = values.OrderBy((double value) => value).ToList();
        int middle = sorted.Count / 2;
        if (sorted.Count % 2 != 1)
        {
            return (sorted[middle - 1] + sorted[middle]) / 2.0;
        }
        return sorted[middle];
    }

    /// <summary>
    /// Maps a field key, compared against table strings, to an ordered list of patterns, and
    /// returns the first non-blank capture from MatchFirst. An unknown key or blank text yields an
    /// empty string.
    /// </summary>
    private static string ExtractField(string rawText, string field)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return string.Empty;
        }
        if (field == StringTable.CNe())
        {
            return MatchFirst(rawText, [StringTable.cmj(), StringTable.cmK(), StringTable.cmk()]);
        }
        if (field == StringTable.bzW())
        {
            return MatchFirst(rawText, [StringTable.cmL(), StringTable.cml()]);
        }
        if (field == StringTable.bVm())
        {
            return MatchFirst(rawText, [StringTable.cmM(), StringTable.cmm()]);
        }
        return string.Empty;
    }

    /// <summary>
    /// Patterns are tried in order with IgnoreCase and Multiline, and only the first match of each
    /// is looked at. A match with no first capture group, or a blank one, moves on to the next
    /// pattern.
    /// </summary>
    private static string MatchFirst(string text, IEnumerable<string> patterns)
    {
        foreach (string pattern in patterns)
        {
            Match match = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (match.Success)
            {
                string value = ((match.Groups.Count > 1) ? match.Groups[1].Value.Trim() : string.Empty);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Strips a label and a suffix, replaces the separator pattern shared with SeparatorRegex, and
    /// trims spaces and - : ; , . from both ends. It then returns the first match of a table
    /// pattern if there is one, otherwise the trimmed text.
    /// </summary>
    private static string NormalizeLotNumber(string value)
    {
        string text = LotLabelRegex.Replace((value ?? string.Empty).Trim(), string.Empty);
        text = LotSuffixRegex.Replace(text, string.Empty);
        text = Regex.Replace(text, StringTable.bPI(), StringTable.bDQ()).Trim(' ', '-', ':', ';', ',', '.');
        Match match = Regex.Match(text, StringTable.cmN(), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return text;
        }
        return match.Value.Trim();
    }

    /// <summary>
    /// Writes the raw text into a table-named subfolder of the source file's directory, or of the
    /// current directory when GetDirectoryName returns null. The folder is created when needed, and
    /// any earlier file of the same name is overwritten. Every exception is swallowed, so a failed
    /// write does not change the parse result.
    /// </summary>
    private static void SaveRawText(string sourcePath, string rawText)
    {
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(sourcePath) ?? Environment.CurrentDirectory, StringTable.cmn());
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, (Path.GetFileNameWithoutExtension(sourcePath) ?? StringTable.cmO()) + StringTable.cmo()), rawText ?? string.Empty);
        }
        catch
        {
        }
    }

    /// <summary>
    /// From and To hold corner numbers as text, and To is empty for a bare corner row. Northing and
    /// Easting hold coordinate text already normalised by TryNormalizeCoordinate.
    /// </summary>
    private sealed record ParsedCoordinate(string From, string To, string Northing, string Easting);
}
