/*
 * Checks a conformance report request, pairs each point on a setout layer with its nearest point
 * on a stake layer, and reports how far apart they are. Generate parses the request through
 * TryCreateOptions, takes points from both layers through the layer filter, and stops with a
 * failure result if either layer is empty. Each setout point goes through FindNearestStake and
 * then CreateMatch to become one row. The same rows then feed two outputs: text lines written by
 * the export file writer, and a zip package built by ReportPackageWriter next to that text file. A
 * failure in the package step is added to the diagnostics and does not fail the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using App.LotAdjustment;
using CadImport;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Services.Survey;

namespace App.Validation
{
    public sealed partial class ConformanceReportGenerator
    {
        /// <summary>
        /// Reads survey points from named drawing layers. The constructor creates one with a null
        /// argument when none is passed.
        /// </summary>
        private readonly LayerFilter layerFilter;
        /// <summary>
        /// Writes the plain-text report. The path it returns is also the base for the package path.
        /// </summary>
        private readonly ExportFileWriter exportFileWriter;

        public ConformanceReportGenerator(LayerFilter? layerFilter = null, ExportFileWriter? exportFileWriter = null)
        {
            this.layerFilter = layerFilter ?? new LayerFilter(null);
            this.exportFileWriter = exportFileWriter ?? new ExportFileWriter();
        }

        /// <summary>
        /// Returns a failure result, without writing anything, when the request is invalid or
        /// either layer gives no points. A null drawing or request throws. An exception from the
        /// text writer is not caught and reaches the caller.
        /// </summary>
        public ConformanceReportResult Generate(CadDrawing drawing, ConformanceReportRequest request, string? loadedDxfDisplayName, string? activeDocumentPath)
        {
            ArgumentNullException.ThrowIfNull(drawing, StringTable.bjZ());
            ArgumentNullException.ThrowIfNull(request, StringTable.bjz());

            if (!TryCreateOptions(request, out ConformanceReportOptions options, out var validationError))
            {
                // Validation failed before any layer was read, so both layer fields get the same
                // placeholder text, both counts are zero and there are no diagnostics.
                return ConformanceReportResult.Failure(
                    validationError,
                    StringTable.Bqh(),
                    StringTable.Bqh(),
                    0,
                    0,
                    null);
            }

            var messages = new List<string>();
            // Only the setout extraction is given the messages list, so diagnostics from this call
            // end up in the result.
            IReadOnlyList<global::App.LotAdjustment.DrawingSurveyPoint> setoutPoints = layerFilter.ExtractPoints(drawing, options.SetoutLayer, messages);
            IReadOnlyList<global::App.LotAdjustment.DrawingSurveyPoint> stakePoints = layerFilter.ExtractPoints(drawing, options.StakeLayer);

            if (setoutPoints.Count == 0)
            {
                return ConformanceReportResult.Failure(
                    StringTable.bsB() + options.SetoutLayer + StringTable.blZ(),
                    options.SetoutLayer,
                    options.StakeLayer,
                    setoutPoints.Count,
                    stakePoints.Count,
                    messages);
            }

            if (stakePoints.Count == 0)
            {
                return ConformanceReportResult.Failure(
                    StringTable.bsb() + options.StakeLayer + StringTable.blZ(),
                    options.SetoutLayer,
                    options.StakeLayer,
                    setoutPoints.Count,
                    stakePoints.Count,
                    messages);
            }

            var rows = new List<ValidationIssue>();
            foreach (var setoutPoint in setoutPoints)
            {
                // Rows follow setout order, and every setout point gets one row even when no stake
                // is found. A stake is not used up by a match, so one stake can be the nearest
                // point for several setout points.
                var nearestStake = FindNearestStake(setoutPoint, stakePoints, options.SearchRadius);
                rows.Add(CreateMatch(setoutPoint, nearestStake, options.Tolerance));
            }

            // Only rows that found a stake are counted. Unmatched rows also have IsWithinTolerance
            // false, but the StakePoint check keeps them out of the out-of-tolerance count.
            int foundCount = rows.Count(static row => row.StakePoint is not null);
            int outOfToleranceCount = rows.Count(static row => row.StakePoint is not null && !row.IsWithinTolerance);

            var reportLines = BuildReportLines(options, rows);
            string reportSummaryPath = exportFileWriter.WriteLinesToFile(
                StringTable.bsC(),
                loadedDxfDisplayName,
                activeDocumentPath,
                reportLines);
            // The package goes beside the text report with the same name and a different
            // extension, so writing a new package replaces any earlier one at that path.
            string reportPdfPath = Path.ChangeExtension(reportSummaryPath, StringTable.bIJ());

            try
            {
                ReportPackageWriter.WriteReport(reportPdfPath, options, rows);
            }
            catch (Exception ex)
            {
                // An empty DocumentPath is how the result tells callers the package is missing.
                // The text report stays valid and the result still reports success.
                reportPdfPath = string.Empty;
                messages.Add(StringTable.bsc() + ex.Message);
            }

            return new ConformanceReportResult(
                Success: true,
                Message: StringTable.bsD(),
                SetoutLayer: options.SetoutLayer,
                StakeLayer: options.StakeLayer,
                SetoutPointCount: setoutPoints.Count,
                StakePointCount: stakePoints.Count,
                MatchedCount: foundCount,
                FailedToleranceCount: outOfToleranceCount,
                OutputPath: reportSummaryPath,
                DocumentPath: reportPdfPath,
                ReportLines: reportLines,
                Diagnostics: messages);
        }

        /// <summary>
        /// Applies the same rules as Generate without needing a drawing, so a caller can check user
        /// input before running a report.
        /// </summary>
        public static bool TryValidate(ConformanceReportRequest request, out string errorMessage)
        {
            return TryCreateOptions(request, out _, out errorMessage);
        }

        /// <summary>
        /// Rules: both layer names must be non-blank after trimming, tolerance must parse and be
        /// zero or more, and search radius may be blank (no limit) but must otherwise parse and be
        /// greater than zero. Checks stop at the first failure, and each failure has its own
        /// message.
        /// </summary>
        private static bool TryCreateOptions(ConformanceReportRequest request, out ConformanceReportOptions options, out string errorMessage)
        {
            options = default;

            // Trimmed names are the ones stored in the options, so stray spaces in the input do
            // not reach the layer lookup.
            string setoutLayer = request.SetoutLayer?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(setoutLayer))
            {
                errorMessage = StringTable.bsd();
                return false;
            }

            string stakeLayer = request.StakeLayer?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(stakeLayer))
            {
                errorMessage = StringTable.bsE();
                return false;
            }

            // The invariant culture is tried first, then the current culture. For example, "0.05"
            // parses on the first try. "0,05" fails under the invariant rules because
            // NumberStyles.Float has no thousands separator, then parses as 0.05 under a culture
            // that uses a decimal comma.
            if (!double.TryParse(request.Tolerance, NumberStyles.Float, CultureInfo.InvariantCulture, out double tolerance)
                && !double.TryParse(request.Tolerance, NumberStyles.Float, CultureInfo.CurrentCulture, out tolerance))
            {
                errorMessage = StringTable.bse();
                return false;
            }

            // A zero tolerance is allowed, and then only stakes at exactly zero distance pass.
            if (tolerance < 0)
            {
                errorMessage = StringTable.bsF();
                return false;
            }

            double? searchRadius = null;
            if (!string.IsNullOrWhiteSpace(request.SearchRadius))
            {
                if (!double.TryParse(request.SearchRadius, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedRadius)
                    && !double.TryParse(request.SearchRadius, NumberStyles.Float, CultureInfo.CurrentCulture, out parsedRadius))
                {
                    errorMessage = StringTable.bsf();
                    return false;
                }

                // Zero is rejected here, unlike tolerance, because a radius of zero would drop
                // every stake that is not on the exact spot.
                if (parsedRadius <= 0)
                {
                    errorMessage = StringTable.bsG();
                    return false;
                }

                searchRadius = parsedRadius;
            }

            options = new ConformanceReportOptions(setoutLayer, stakeLayer, searchRadius, tolerance);
            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Deltas are stake minus setout. For example, setout N 100, E 200 and stake N 103, E 204
        /// give dN 3, dE 4 and distance 5, which is out of tolerance when tolerance is 0.05. A
        /// distance equal to the tolerance still passes.
        /// </summary>
        private static ValidationIssue CreateMatch(global::App.LotAdjustment.DrawingSurveyPoint setoutPoint, global::App.LotAdjustment.DrawingSurveyPoint? stakePoint, double tolerance)
        {
            if (stakePoint is null)
            {
                // With no stake, the deltas and distance stay null and the row is marked out of
                // tolerance. Report builders check StakePoint to tell this case apart.
                return new ValidationIssue(
                    setoutPoint,
                    null,
                    null,
                    null,
                    null,
                    false,
                    StringTable.bsg());
            }

            double deltaNorthing = stakePoint.Northing - setoutPoint.Northing;
            double deltaEasting = stakePoint.Easting - setoutPoint.Easting;
            double distance = Math.Sqrt((deltaNorthing * deltaNorthing) + (deltaEasting * deltaEasting));
            bool withinTolerance = distance <= tolerance;

            return new ValidationIssue(
                setoutPoint,
                stakePoint,
                deltaNorthing,
                deltaEasting,
                distance,
                withinTolerance,
                withinTolerance
                    ? StringTable.bsh()
                    : StringTable.bsH());
        }

        /// <summary>
        /// Linear scan over every stake, so cost grows with setout count times stake count. Stakes
        /// farther than the radius are skipped, and a stake exactly on the radius is kept. The
        /// strict less-than means that on equal distances the earlier stake in list order wins.
        /// Returns null when the list is empty or every stake is outside the radius.
        /// </summary>
        private static global::App.LotAdjustment.DrawingSurveyPoint? FindNearestStake(
            global::App.LotAdjustment.DrawingSurveyPoint setoutPoint,
            IReadOnlyList<global::App.LotAdjustment.DrawingSurveyPoint> stakePoints,
            double? searchRadius)
        {
            global::App.LotAdjustment.DrawingSurveyPoint? bestCandidate = null;
            double bestDistance = double.MaxValue;

            foreach (var candidate in stakePoints)
            {
                double distance = Distance(setoutPoint, candidate);
                if (searchRadius.HasValue && distance > searchRadius.Value)
                {
                    continue;
                }

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestCandidate = candidate;
                }
            }

            return bestCandidate;
        }

        /// <summary>
        /// Plain 2D Euclidean distance on northing and easting. Elevation is not used.
        /// </summary>
        private static double Distance(global::App.LotAdjustment.DrawingSurveyPoint first, global::App.LotAdjustment.DrawingSurveyPoint second)
        {
            double deltaNorthing = first.Northing - second.Northing;
            double deltaEasting = first.Easting - second.Easting;
            return Math.Sqrt((deltaNorthing * deltaNorthing) + (deltaEasting * deltaEasting));
        }

        /// <summary>
        /// Gives five header lines for the settings, a blank line, a column heading line, and then
        /// one line per row in setout order. The nine fields line up with the nine package columns.
        /// </summary>
        private static List<string> BuildReportLines(ConformanceReportOptions options, IReadOnlyList<ValidationIssue> rows)
        {
            var lines = new List<string>
            {
                StringTable.bsI(),
                StringTable.bsi() + options.SetoutLayer,
                StringTable.bsJ() + options.StakeLayer,
                StringTable.bsj() + (options.SearchRadius.HasValue ? FormatNumber(options.SearchRadius.Value) : StringTable.bsK()),
                StringTable.bsk() + FormatNumber(options.Tolerance),
                string.Empty,
                FormatReportLine(
                    StringTable.bsL(),
                    StringTable.bsl(),
                    StringTable.bsM(),
                    StringTable.bsm(),
                    StringTable.bsN(),
                    StringTable.bsn(),
                    StringTable.bsO(),
                    StringTable.bso(),
                    StringTable.bsP())
            };

            foreach (var row in rows)
            {
                // Unmatched rows keep the setout coordinates and remarks and leave the five stake
                // and delta columns empty, so the columns stay aligned.
                if (row.StakePoint is null)
                {
                    lines.Add(FormatReportLine(
                        row.SetoutPoint.PointNumber.ToString(CultureInfo.InvariantCulture),
                        FormatNumber(row.SetoutPoint.Northing),
                        FormatNumber(row.SetoutPoint.Easting),
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        row.Remarks));
                    continue;
                }

                // CreateMatch always fills the deltas and distance when a stake exists, so the 0.0
                // fallbacks here do not come into play for its rows.
                lines.Add(FormatReportLine(
                    row.SetoutPoint.PointNumber.ToString(CultureInfo.InvariantCulture),
                    FormatNumber(row.SetoutPoint.Northing),
                    FormatNumber(row.SetoutPoint.Easting),
                    FormatNumber(row.StakePoint.Northing),
                    FormatNumber(row.StakePoint.Easting),
                    FormatNumber(row.DeltaNorthing ?? 0.0),
                    FormatNumber(row.DeltaEasting ?? 0.0),
                    FormatNumber(row.Distance ?? 0.0),
                    row.Remarks));
            }

            return lines;
        }

        /// <summary>
        /// Every line goes through one template string with nine slots, formatted with the
        /// invariant culture so the layout does not depend on the machine's locale.
        /// </summary>
        private static string FormatReportLine(string pointNumber, string setoutNorthing, string setoutEasting, string stakeNorthing, string stakeEasting, string deltaNorthing, string deltaEasting, string distance, string remarks)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                StringTable.bsp(),
                pointNumber,
                setoutNorthing,
                setoutEasting,
                stakeNorthing,
                stakeEasting,
                deltaNorthing,
                deltaEasting,
                distance,
                remarks);
        }

        /// <summary>
        /// Uses the shortest round-trip invariant form with no fixed decimals. For example, 0.1 +
        /// 0.2 prints as "0.30000000000000004" and 5.0 prints as "5".
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the package as a zip archive holding three text entries. Two entries have fixed
        /// contents, and the third is XML built from the options and rows.
        /// </summary>
        private static class ReportPackageWriter
        {
            public static void WriteReport(string outputPath, ConformanceReportOptions options, IReadOnlyList<ValidationIssue> rows)
            {
                // ZipArchiveMode.Create needs a new file, so any existing file is deleted first
                // rather than added to.
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                // Disposal order matters: the archive is closed before the stream, which finishes
                // the zip directory. If an exception is thrown partway, a partial file may stay at
                // the path.
                using var stream = File.Create(outputPath);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create);

                WriteEntry(archive, StringTable.Eue(), StringTable.EuF());
                WriteEntry(archive, StringTable.Euf(), StringTable.EuG());
                WriteEntry(archive, StringTable.CNq(), BuildDocumentXml(options, rows));
            }

            private static string BuildDocumentXml(ConformanceReportOptions options, IReadOnlyList<ValidationIssue> rows)
            {
                var builder = new StringBuilder();

                // The body repeats the settings block of the text report, with a larger title
                // paragraph in front.
                AppendParagraph(builder, StringTable.ls(), isTitle: true, fontSize: 28);
                AppendParagraph(builder, StringTable.bsi() + options.SetoutLayer);
                AppendParagraph(builder, StringTable.bsJ() + options.StakeLayer);
                AppendParagraph(builder, StringTable.bsj() + (options.SearchRadius.HasValue ? FormatNumber(options.SearchRadius.Value) : StringTable.bsK()));
                AppendParagraph(builder, StringTable.bsk() + FormatNumber(options.Tolerance));
                AppendParagraph(builder, string.Empty);

                builder.Append(StringTable.Eug());
                builder.Append(StringTable.EuH());
                builder.Append(StringTable.Euh());
                builder.Append(StringTable.EuI());

                // Nine widths, one for each cell that AppendTableRow writes. Changing the column
                // count means changing this array and both cell arrays.
                int[] columnWidths = [700, 1700, 1600, 1800, 1700, 1100, 1100, 1100, 1400];
                foreach (int width in columnWidths)
                {
                    builder.Append(CultureInfo.InvariantCulture, $"{StringTable.Eui()}{width}{StringTable.DCS()}");
                }

                builder.Append(StringTable.EuJ());
                AppendTableRow(builder, new[]
                {
                    StringTable.bsL(),
                    StringTable.bsl(),
                    StringTable.bsM(),
                    StringTable.bsm(),
                    StringTable.bsN(),
                    StringTable.bsn(),
                    StringTable.bsO(),
                    StringTable.bso(),
                    StringTable.bsP()
                }, isHeader: true);

                foreach (var row in rows)
                {
                    // Cell contents follow the same rules as BuildReportLines: unmatched rows
                    // leave the five stake and delta cells empty.
                    var cells = row.StakePoint is null
                        ? new[]
                        {
                            row.SetoutPoint.PointNumber.ToString(CultureInfo.InvariantCulture),
                            FormatNumber(row.SetoutPoint.Northing),
                            FormatNumber(row.SetoutPoint.Easting),
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            row.Remarks
                        }
                        : new[]
                        {
                            row.SetoutPoint.PointNumber.ToString(CultureInfo.InvariantCulture),
                            FormatNumber(row.SetoutPoint.Northing),
                            FormatNumber(row.SetoutPoint.Easting),
                            FormatNumber(row.StakePoint.Northing),
                            FormatNumber(row.StakePoint.Easting),
                            FormatNumber(row.DeltaNorthing ?? 0.0),
                            FormatNumber(row.DeltaEasting ?? 0.0),
                            FormatNumber(row.Distance ?? 0.0),
                            row.Remarks
                        };

                    AppendTableRow(builder, cells, isHeader: false);
                }

                builder.Append(StringTable.Euj());

                // The body built above is wrapped in fixed opening and closing fragments to form
                // the whole entry.
                return StringTable.EuK()
                    + builder
                    + StringTable.Euk();
            }

            /// <summary>
            /// Font size is written twice into the run properties. Callers that pass nothing get
            /// 22, and the title gets 28. The text is escaped before it is inserted.
            /// </summary>
            private static void AppendParagraph(StringBuilder builder, string text, bool isTitle = false, int fontSize = 22)
            {
                builder.Append(StringTable.EuL());
                if (isTitle)
                {
                    builder.Append(StringTable.Eul());
                }

                builder.Append(CultureInfo.InvariantCulture, $"{StringTable.EuM()}{fontSize}{StringTable.Eum()}{fontSize}{StringTable.DCS()}");
                builder.Append(StringTable.EuN());
                builder.Append(EscapeXml(text));
                builder.Append(StringTable.Eun());
            }

            private static void AppendTableRow(StringBuilder builder, IReadOnlyList<string> cells, bool isHeader)
            {
                builder.Append(StringTable.EuO());

                for (int i = 0; i < cells.Count; i++)
                {
                    // Cells at index 1 through 7 are the coordinate, delta and distance columns.
                    // They get a different property fragment from the point-number cell at index 0
                    // and the remarks cell at index 8.
                    bool shadeRow = i >= 1 && i <= 7;
                    builder.Append(StringTable.Euo());
                    if (isHeader)
                    {
                        builder.Append(StringTable.EuP());
                    }

                    builder.Append(StringTable.Eup());
                    builder.Append(StringTable.EuQ());
                    builder.Append(shadeRow ? StringTable.EuR() : StringTable.Euq());
                    builder.Append(StringTable.Eur());
                    // Header cells get the same extra fragment that AppendParagraph uses for the
                    // title.
                    if (isHeader)
                    {
                        builder.Append(StringTable.Eul());
                    }

                    builder.Append(StringTable.EuS());
                    builder.Append(EscapeXml(cells[i]));
                    builder.Append(StringTable.Eus());
                }

                builder.Append(StringTable.EuT());
            }

            private static void WriteEntry(ZipArchive archive, string entryName, string content)
            {
                // Each entry is written as UTF-8 without a byte-order mark. The writer and the
                // entry stream are disposed before the next entry is created, which ZipArchive in
                // Create mode requires.
                var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                using var writerStream = entry.Open();
                using var writer = new StreamWriter(writerStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                writer.Write(content);
            }

            /// <summary>
            /// The five replacements run in order, and each one sees the output of the one before.
            /// Reordering them could escape text that was already escaped.
            /// </summary>
            private static string EscapeXml(string value)
            {
                return value
                    .Replace(StringTable.Bba(), StringTable.Eut(), StringComparison.Ordinal)
                    .Replace(StringTable.aZo(), StringTable.EuU(), StringComparison.Ordinal)
                    .Replace(StringTable.aZp(), StringTable.Euu(), StringComparison.Ordinal)
                    .Replace(StringTable.BBK(), StringTable.EuV(), StringComparison.Ordinal)
                    .Replace(StringTable.Y(), StringTable.Euv(), StringComparison.Ordinal);
            }
        }
    }
}

namespace GalriNor.App.Services.Survey
{
    /// <summary>
    /// TryCreateOptions fills this with trimmed, non-blank layer names, a tolerance of zero or
    /// more, and a search radius that is null or greater than zero.
    /// </summary>
    public readonly record struct ConformanceReportOptions(
        string SetoutLayer,
        string StakeLayer,
        double? SearchRadius,
        double Tolerance);
}
