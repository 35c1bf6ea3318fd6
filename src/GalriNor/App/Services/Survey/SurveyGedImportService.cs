/*
 * Imports boundary polylines from a GED text file into a CAD drawing. ImportGedFile first applies
 * layer styles to the drawing, then ReadPolylines scans the file line by line with a small state
 * machine that collects one record per bPlineWithWidth block. Each block's color annotation picks
 * a layer through MapColorToLayerName. Its lot number is stored in survey XData with a code from
 * CountLotDigits, and the polyline is added with undo. The result record reports success, the
 * imported count and a message.
 */
using Boundary;
using CadImport;
using Collections;
using Platform;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Core.IO;
using GalriNor.App.Services.Survey;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace GalriNor.App.Services.Survey
{
    /// <summary>
    /// Success is false, with a count of 0, when the file is missing or yields no polylines.
    /// </summary>
    public sealed record GeSurveyGedImportResult(bool Success, int PolylineCount, string Message);
}

namespace App.Validation
{
    public sealed class GedImporter
    {
        public GeSurveyGedImportResult ImportGedFile(CadDrawing document, string gedPath)
        {
            if (string.IsNullOrWhiteSpace(gedPath) || !File.Exists(gedPath))
            {
                return new GeSurveyGedImportResult(false, 0, "GED file not found.");
            }

            // Styles are applied before any imported entity is added, so ConvertedEntities in the
            // success message counts entities converted by this step, not the imported polylines.
            MigrationStats stats = new NMaxMigrator().ApplyLayerStyles(document);
            List<GeSurveyPolylineRecord> polylines = ReadPolylines(gedPath);
            foreach (GeSurveyPolylineRecord polyline in polylines)
            {
                EnsureLayer(document, polyline.LayerName);
                ScPolyline entity = new(polyline.Points, polyline.LayerName);
                // The XData items are positional: the lot code from CountLotDigits, the constant
                // 1, the lot number text, then the GED import source marker.
                entity.SetXData(new CadXData
                {
                    ApplicationName = SurveyXDataSchema.ApplicationName,
                    Items =
                    [
                        CadXDataItem.FromLongInteger(CountLotDigits(polyline.LotNumber)),
                        CadXDataItem.FromLongInteger(1),
                        CadXDataItem.FromString(polyline.LotNumber),
                        CadXDataItem.FromString(SurveyXDataSchema.SourceGuiGedImport),
                    ],
                });
                document.AddEntityWithUndo(entity);
            }

            // An empty import is reported as a failure even though the layer styles above have
            // already been applied to the drawing.
            return polylines.Count > 0
                ? new GeSurveyGedImportResult(true, polylines.Count, $"Imported {polylines.Count} GED boundary line(s), wrote {stats.ConvertedEntities} CAD entities.")
                : new GeSurveyGedImportResult(false, 0, "GED file did not contain supported bPlineWithWidth boundary lines.");
        }

        /// <summary>
        /// A block opens at the start marker, takes three annotation lines, then coordinate lines
        /// until a "-1" line closes it. Lines outside a block are ignored. A block that is never
        /// closed, or is reopened by another start marker, is dropped.
        /// </summary>
        private static List<GeSurveyPolylineRecord> ReadPolylines(string path)
        {
            List<GeSurveyPolylineRecord> polylines = [];
            List<ScPoint>? points = null;
            string layerName = string.Empty;
            string lotNumber = string.Empty;
            bool collectingAnnotation = false;
            int annotationLine = 0;

            foreach (string line in File.ReadLines(path))
            {
                string trimmed = line.Trim();
                if (trimmed == SurveyGedFileContract.BPlineWithWidthStart)
                {
                    points = [];
                    layerName = string.Empty;
                    lotNumber = string.Empty;
                    collectingAnnotation = true;
                    annotationLine = 0;
                    continue;
                }

                if (collectingAnnotation)
                {
                    annotationLine++;
                    // The first annotation line is skipped; the second holds the color name and
                    // the third the lot number.
                    if (annotationLine == 2)
                    {
                        layerName = MapColorToLayerName(trimmed);
                    }
                    else if (annotationLine == 3)
                    {
                        // A trailing "$" plus one letter is removed, so "123$a" becomes "123";
                        // when the mapped layer name is "OTHER" the lot number is "OTHER" instead.
                        lotNumber = layerName.Equals("OTHER", StringComparison.OrdinalIgnoreCase)
                            ? "OTHER"
                            : Regex.Replace(trimmed, @"\$[A-Za-z]$", string.Empty, RegexOptions.IgnoreCase).Trim();
                        collectingAnnotation = false;
                    }
                    continue;
                }

                if (trimmed == "-1")
                {
                    // Blocks with zero or one point are discarded rather than producing a
                    // degenerate polyline.
                    if (points is not null && points.Count > 1)
                    {
                        polylines.Add(new GeSurveyPolylineRecord(new ArrayReadOnlyList<ScPoint>(points.ToArray()), layerName, lotNumber));
                    }

                    points = null;
                    continue;
                }

                // Coordinate lines are "$"-separated, with X in the second field and Y in the
                // third. Lines that don't parse as invariant-culture numbers are skipped without
                // error, and Z is always 0.
                if (points is not null && !string.IsNullOrWhiteSpace(trimmed) && trimmed.Contains('$')
                    && !trimmed.StartsWith(SurveyGedFileContract.NonPointLinePrefix, StringComparison.Ordinal))
                {
                    string[] parts = trimmed.Split('$');
                    if (parts.Length >= 3
                        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                        && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                    {
                        points.Add(new ScPoint(x, y, 0f));
                    }
                }
            }

            return polylines;
        }

        /// <summary>
        /// Resolves the named layer against the drawing's layer table before a polyline on it is
        /// added; the resolved layer is not used here.
        /// </summary>
        private static void EnsureLayer(CadDrawing document, string layerName)
        {
            LayerStandards.ResolveLayer(document.Layers, layerName);
        }

        /// <summary>
        /// Matching is case-sensitive, either on the whole string or on a prefix such as "9 -". So
        /// "9 - anything" maps to BlueNew, while "1 - x" matches no case and falls to Other, as
        /// does any unmatched name.
        /// </summary>
        private static string MapColorToLayerName(string colorName)
        {
            string normalized = colorName;
            return normalized switch
            {
                "OTHER" => SeltaNoLayerNames.Other,
                "1" or "LightGreen - Existing lot" or "Black - Existing lot (old color)" or "Black" => SeltaNoLayerNames.Black,
                not null when normalized.StartsWith("9 -", StringComparison.Ordinal) => SeltaNoLayerNames.BlueNew,
                not null when normalized.StartsWith("2 -", StringComparison.Ordinal) => SeltaNoLayerNames.BlueOld,
                not null when normalized.StartsWith("10 -", StringComparison.Ordinal) => SeltaNoLayerNames.Red,
                _ => SeltaNoLayerNames.Other,
            };
        }

        /// <summary>
        /// Only the last character is used: a digit 1 to 9 gives its value, "0" gives 10, and a
        /// letter gives its alphabet position case-insensitively, so "12b" gives 2 and "40" gives
        /// 10. Anything else, or an empty lot number, gives 0.
        /// </summary>
        private static int CountLotDigits(string lotNumber)
        {
            if (string.IsNullOrWhiteSpace(lotNumber))
            {
                return 0;
            }

            string compact = lotNumber.Trim();
            char last = compact[^1];
            if (char.IsDigit(last))
            {
                return last == '0' ? 10 : last - '0';
            }

            return char.IsLetter(last) ? char.ToUpperInvariant(last) - 'A' + 1 : 0;
        }

        /// <summary>
        /// One closed block: its points, mapped layer name and cleaned lot number.
        /// </summary>
        private sealed record GeSurveyPolylineRecord(IReadOnlyList<ScPoint> Points, string LayerName, string LotNumber);
    }
}
