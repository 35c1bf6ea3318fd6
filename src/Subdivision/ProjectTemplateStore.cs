using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Survey;
using Localization;
using ParcelImport;

namespace Subdivision;

/// <summary>
/// The tabular technical description: one table per lot (a closed polyline that lot information
/// marks, under its lot number) with its corners,
/// bearings and distances and its area, under the plan details of the request. Road lots and
/// alleys are told apart by the layers that the area summary uses for them; every other lot is a
/// resultant lot, and a block lot when it lies on the selected block's layer (every resultant lot
/// when no block is chosen). The document is written beside the drawing.
/// </summary>
public sealed class ProjectTemplateStore
{
    public TabularTechDescExportResult Generate(CadOpenDocument document, TechDescRequest request)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(request);
        // This always reads the whole drawing, whatever the selection. Only closed polylines of
        // three or more vertices that carry lot information count.
        List<ScPolyline> lots = SurveyReportDocument.Parcels(document.Engine.Entities).Where(lot => LotInfoBuilder.TryReadLotInfo(lot, out _)).ToList();
        if (lots.Count == 0)
        {
            return TabularTechDescExportResult.CreateFailure(StringTable.Cxi());
        }

        string roadLayer = StringTable.jI();
        string alleyLayer = StringTable.jJ();
        // Layer names are compared ignoring case. A lot on the road or alley layer is counted
        // there and is left out of the resultant lots.
        int roadLots = lots.Count(lot => lot.LayerName.Equals(roadLayer, StringComparison.OrdinalIgnoreCase));
        int alleys = lots.Count(lot => lot.LayerName.Equals(alleyLayer, StringComparison.OrdinalIgnoreCase));
        List<ScPolyline> resultant = lots.Where(lot => !lot.LayerName.Equals(roadLayer, StringComparison.OrdinalIgnoreCase)
            && !lot.LayerName.Equals(alleyLayer, StringComparison.OrdinalIgnoreCase)).ToList();
        // A blank selected block makes every resultant lot count as a block lot.
        int blockLots = string.IsNullOrWhiteSpace(request.SelectedBlock)
            ? resultant.Count
            : resultant.Count(lot => lot.LayerName.Equals(request.SelectedBlock, StringComparison.OrdinalIgnoreCase));

        var report = new SurveyReportDocument.Builder().Heading(StringTable.CYa());
        // Blank request fields are skipped, so the header holds only what was filled in.
        AddIfPresent(report, request.ApprovedSurveyPlanNo);
        AddIfPresent(report, request.ApprovedDateText);
        AddIfPresent(report, request.Procedure);
        AddIfPresent(report, request.SelectedBlock);
        foreach (ScPolyline lot in lots)
        {
            // The return value is ignored because the list holds only lots whose lot information
            // was read successfully.
            LotInfoBuilder.TryReadLotInfo(lot, out var lotInfo);
            // The absolute value drops the sign that the winding direction gives. N2 adds group
            // separators: 12345.678 becomes "12,345.68".
            double area = Math.Abs(AreaCalculator.PolylineArea(lot));
            report.Paragraph(lotInfo.LotNumber + " (" + lot.LayerName + ") " + StringTable.Cxj()
                + area.ToString("N2", CultureInfo.InvariantCulture) + StringTable.CHx(), bold: true);
            // Rows name corners as "1-2" and give the Y and X of the course's start corner,
            // whereas the traverse reports give the end station.
            report.Table(
                new[] { StringTable.aUZ(), StringTable.bXO(), StringTable.bso(), string.Empty, string.Empty },
                SurveyReportDocument.Courses(lot).Select(course => (IReadOnlyList<string>)new[]
                {
                    course.FromIndex.ToString(CultureInfo.InvariantCulture) + "-" + course.ToIndex.ToString(CultureInfo.InvariantCulture),
                    course.Measure.BearingText,
                    course.Measure.DistanceText,
                    course.From.PreciseY.ToString("F3", CultureInfo.InvariantCulture),
                    course.From.PreciseX.ToString("F3", CultureInfo.InvariantCulture)
                }));
        }
        AddIfPresent(report, request.GeodeticEngineerName);
        AddIfPresent(report, request.PrcRegistrationNumber);
        AddIfPresent(report, request.PrcRegistrationDate);
        AddIfPresent(report, request.ApprovingSignatory);
        AddIfPresent(report, request.OfficialDesignation);

        string outputPath = BuildOutputPath(document, request);
        // Errors from saving are not caught here; they propagate to the caller.
        report.Save(outputPath);
        return new TabularTechDescExportResult(
            true,
            lots.Count.ToString(CultureInfo.InvariantCulture),
            outputPath,
            lots.Count,
            resultant.Count,
            blockLots,
            roadLots,
            alleys,
            Array.Empty<string>());
    }

    /// <summary>
    /// The folder is the drawing file's folder, else the bridge source file's, else Documents. The
    /// stem comes from that file name, else the drawing name. Plans\Site.dwg with command TD gives
    /// Plans\Site_TD.docx.
    /// </summary>
    private static string BuildOutputPath(CadOpenDocument document, TechDescRequest request)
    {
        string? source = string.IsNullOrWhiteSpace(document.FilePath) ? document.BridgeSourceFilePath : document.FilePath;
        string folder = string.IsNullOrWhiteSpace(source)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(source) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string stem = string.IsNullOrWhiteSpace(source) ? document.DrawingName : Path.GetFileNameWithoutExtension(source);
        string suffix = string.IsNullOrWhiteSpace(request.CommandName) ? "TabularTD" : request.CommandName;
        // Only the stem and suffix are cleaned of invalid characters; the folder is used as it is.
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            stem = stem.Replace(invalid, '_');
            suffix = suffix.Replace(invalid, '_');
        }
        // The extension is always .docx, so Save writes a Word package rather than text.
        return Path.Combine(folder, stem + "_" + suffix + ".docx");
    }

    private static void AddIfPresent(SurveyReportDocument.Builder document, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            document.Paragraph(value);
        }
    }
}
