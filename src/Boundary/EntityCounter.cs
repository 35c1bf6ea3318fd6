using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CadImport;
using Localization;
using SkiaSharp;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Services.Survey;

namespace Boundary;

/// <summary>
/// The LDC report: one PDF sheet per mother lot and per resultant lot of the drawing, each with
/// the lot's corners and the bearing and distance of its courses.
/// </summary>
public sealed class EntityCounter
{
    /// <summary>
    /// The failure code is the constant's own name, so the result carries the text "NoOutputFile"
    /// or "NoLot" rather than a sentence.
    /// </summary>
    private const string NoOutputFile = nameof(NoOutputFile);
    private const string NoLot = nameof(NoLot);
    /// <summary>
    /// Page size in PDF points, 595 by 842, which is A4 portrait.
    /// </summary>
    private const float PageWidth = 595f;
    private const float PageHeight = 842f;
    private const float Margin = 48f;
    private const float LineHeight = 14f;

    /// <summary>Number of entities the report could be built from.</summary>
    public static int CountEntities(IEnumerable<ScEntity> entities) => entities.Count();

    public LdcReportExportResult A(CadDrawing drawing, CadNodSidecarData sidecar, string outputPath) => ExportLdcReport(drawing, sidecar, outputPath);

    public LdcReportExportResult WriteCornerDrawing(CadDrawing drawing, CadNodSidecarData sidecar, string outputPath) => ExportLdcReport(drawing, sidecar, outputPath);

    /// <summary>
    /// Builds the sheets and writes them to <paramref name="outputPath"/>; the drawing's lot layers
    /// decide which sheets are mother-lot sheets and which resultant-lot sheets.
    /// </summary>
    public LdcReportExportResult ExportLdcReport(CadDrawing drawing, CadNodSidecarData sidecar, string outputPath)
    {
        // A null drawing throws, but a blank output path is reported through the result instead of
        // throwing.
        ArgumentNullException.ThrowIfNull(drawing);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return LdcReportExportResult.Failure(NoOutputFile);
        }

        // Mother lots are listed before resultant lots, so mother-lot sheets always take the lower
        // sheet numbers. Layer names are compared ignoring case.
        List<ScPolyline> motherLots = LotsOnLayer(drawing, StringTable.jG());
        List<ScPolyline> resultantLots = LotsOnLayer(drawing, StringTable.jF());
        // With no lot on either layer, no file or folder is created.
        if (motherLots.Count + resultantLots.Count == 0)
        {
            return LdcReportExportResult.Failure(NoLot);
        }

        var pages = new List<LdcReportDocument>();
        // Total counts sheets, one per lot, not PDF pages. A sheet that runs over several pages
        // shows the same "n/total" on each of them.
        int total = motherLots.Count + resultantLots.Count;
        foreach (ScPolyline lot in motherLots.Concat(resultantLots))
        {
            // Sheet numbers are 1-based and follow list order, so the third lot gets "3/total".
            pages.Add(new LdcReportDocument(SheetText(lot), lot.EnsureHandle(), lot.LayerName, LotNumber(lot), pages.Count + 1, total));
        }

        try
        {
            // The full path is resolved first so that a bare file name still yields a folder. A
            // path at a drive root gives no folder, and nothing is created.
            string? folder = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            WritePdf(outputPath, pages);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return LdcReportExportResult.Failure(ex.Message);
        }

        // Total always equals the mother-lot count plus the resultant-lot count.
        return new LdcReportExportResult(
            true,
            outputPath,
            outputPath,
            total,
            motherLots.Count,
            resultantLots.Count);
    }

    private static List<ScPolyline> LotsOnLayer(CadDrawing drawing, string layerName) =>
        SurveyReportDocument.Parcels(drawing.Entities)
            .Where(polyline => polyline.LayerName.Equals(layerName, StringComparison.OrdinalIgnoreCase))
            .ToList();

    private static string LotNumber(ScEntity entity)
    {
        // The first XData item with group code 1000, the DXF string code, holds the lot number. If
        // it is missing or blank, the entity handle is used instead, so every sheet still has a
        // label.
        string? value = entity.XData.Items.FirstOrDefault(item => item.Code == 1000)?.StringValue;
        return string.IsNullOrWhiteSpace(value) ? entity.EnsureHandle() : value.Trim();
    }

    private static string SheetText(ScPolyline lot)
    {
        // The "\t\t" row splits into three empty cells in WritePdf, so it prints as a blank row.
        var lines = new List<string>
        {
            LotNumber(lot) + " (" + lot.LayerName + ")",
            string.Empty,
            "\t\t",
        };
        for (int i = 0; i < lot.Vertices.Count; i++)
        {
            // Y comes before X in each corner row. "F3" with the invariant culture always gives
            // three decimals and a '.' separator, so 1234.5 prints as "1234.500" in every locale.
            lines.Add((i + 1).ToString(CultureInfo.InvariantCulture) + "\t"
                + lot.Vertices[i].PreciseY.ToString("F3", CultureInfo.InvariantCulture) + "\t"
                + lot.Vertices[i].PreciseX.ToString("F3", CultureInfo.InvariantCulture));
        }

        lines.Add(string.Empty);
        // The course headings of the technical description table.
        lines.Add(StringTable.aUZ() + "\t" + StringTable.bXO() + "\t" + StringTable.bso());
        foreach (SurveyReportDocument.Course course in SurveyReportDocument.Courses(lot))
        {
            // The course label joins the two corner numbers, for example "1-2".
            lines.Add(course.FromIndex.ToString(CultureInfo.InvariantCulture) + "-" + course.ToIndex.ToString(CultureInfo.InvariantCulture)
                + "\t" + course.Measure.BearingText + "\t" + course.Measure.DistanceText);
        }

        // WritePdf splits lines on '\n' and cells on '\t'. A lot number or layer name that
        // contains either character would break the layout.
        return string.Join("\n", lines);
    }

    private static void WritePdf(string outputPath, IReadOnlyList<LdcReportDocument> pages)
    {
        using FileStream stream = File.Create(outputPath);
        using SKDocument document = SKDocument.CreatePdf(stream);
        // The font, paint, PDF document and stream are disposed in reverse order, so the document
        // is disposed before its stream.
        using var font = new SKFont(SKTypeface.Default, 10f);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        foreach (LdcReportDocument page in pages)
        {
            // A sheet longer than one page runs on to further pages of the same sheet.
            string[] lines = page.Text.Split('\n');
            // (842 - 2*48) / 14 = 53.28, truncated to 53, less the 2 line heights used by the
            // page-number header, gives 51 lines per page.
            int linesPerPage = (int)((PageHeight - 2 * Margin) / LineHeight) - 2;
            // The start == 0 test makes sure each sheet begins at least one page.
            for (int start = 0; start < lines.Length || start == 0; start += linesPerPage)
            {
                SKCanvas canvas = document.BeginPage(PageWidth, PageHeight);
                float y = Margin;
                canvas.DrawText(page.PageNumber.ToString(CultureInfo.InvariantCulture) + "/" + page.TotalPages.ToString(CultureInfo.InvariantCulture), Margin, y, font, paint);
                y += 2 * LineHeight;
                foreach (string line in lines.Skip(start).Take(linesPerPage))
                {
                    float x = Margin;
                    foreach (string cell in line.Split('\t'))
                    {
                        canvas.DrawText(cell, x, y, font, paint);
                        // Columns are a fixed 150 points apart (x = 48, 198, 348, ...). Longer
                        // text runs into the next cell.
                        x += 150f;
                    }
                    y += LineHeight;
                }
                document.EndPage();
            }
        }
        // Close finishes the PDF while the file stream is still open.
        document.Close();
    }
}
