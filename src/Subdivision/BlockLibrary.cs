using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace Subdivision;

/// <summary>
/// The traverse report: for each traverse (open polyline, or closed loop on the traverse line
/// layer) of the drawing, one page with its stations, their coordinates, and the bearing and
/// distance of each course.
/// </summary>
public sealed class BlockLibrary
{
    /// <summary>
    /// Each failure reason is the constant's own name, so renaming a constant changes the text the
    /// failure result carries.
    /// </summary>
    private const string NoOutputFile = nameof(NoOutputFile);
    private const string NoTraverse = nameof(NoTraverse);

    public TraverseReportExportResult ExportTraverseReport(CadDrawing drawing, CadNodSidecarData sidecar, TraverseReportDialogResult dialogResult) =>
        CreateTraverseReport(drawing, sidecar, dialogResult);

    /// <summary>
    /// A null drawing or dialog result throws. A blank output path or a source with no traverse
    /// returns a failure instead. The sidecar argument is not read.
    /// </summary>
    public TraverseReportExportResult CreateTraverseReport(CadDrawing drawing, CadNodSidecarData sidecar, TraverseReportDialogResult dialogResult)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(dialogResult);
        if (string.IsNullOrWhiteSpace(dialogResult.OutputFilePath))
        {
            return TraverseReportExportResult.Failure(NoOutputFile);
        }

        // Picked and manual modes use the current selection; the others take the whole drawing.
        IEnumerable<ScEntity> source = dialogResult.SelectionMode is TraverseReportSelectionMode.Manual
            or TraverseReportSelectionMode.PickOnDrawing
            or TraverseReportSelectionMode.SelectLineObjects
            ? drawing.Selection.SelectedEntities
            : drawing.Entities;
        // This is materialised once so the empty check, the page loop and the result counts all
        // work from the same list.
        List<ScPolyline> traverses = SurveyReportDocument.Traverses(source).ToList();
        if (traverses.Count == 0)
        {
            return TraverseReportExportResult.Failure(NoTraverse);
        }

        var document = new SurveyReportDocument.Builder();
        int traverseNumber = 0;
        foreach (ScPolyline traverse in traverses)
        {
            traverseNumber++;
            // Pages are numbered from 1 in the order the traverses are yielded.
            document.Paragraph(traverseNumber.ToString(CultureInfo.InvariantCulture) + " (" + traverse.LayerName + ")", bold: true);
            // Each row gives the station numbers, bearing and distance, then the Y and X of the
            // station where the course ends. A closed loop's last row ends back on station 1.
            document.Table(
                new[] { string.Empty, string.Empty, Localization.StringTable.bXO(), Localization.StringTable.bso(), string.Empty, string.Empty },
                SurveyReportDocument.Courses(traverse).Select(course => (IReadOnlyList<string>)new[]
                {
                    course.FromIndex.ToString(CultureInfo.InvariantCulture),
                    course.ToIndex.ToString(CultureInfo.InvariantCulture),
                    course.Measure.BearingText,
                    course.Measure.DistanceText,
                    course.To.PreciseY.ToString("F3", CultureInfo.InvariantCulture),
                    course.To.PreciseX.ToString("F3", CultureInfo.InvariantCulture)
                }));
        }

        try
        {
            document.Save(dialogResult.OutputFilePath);
            // Both counts are the traverse count, because every traverse goes into the one
            // document.
            return new TraverseReportExportResult(
                true,
                dialogResult.OutputFilePath,
                dialogResult.OutputFilePath,
                traverses.Count,
                traverses.Count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only file-system errors from saving become a failure. Any other exception
            // propagates.
            return TraverseReportExportResult.Failure(ex.Message);
        }
    }
}
