using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.LotAdjustment;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace Subdivision;

/// <summary>
/// The setting-out report: for each traverse (open polyline, or closed loop on the traverse line
/// layer) of the drawing, the stations with their coordinates and the bearing and distance to the
/// next station, written as a report and as field-note lines. The set-along-boundary station
/// markers are counted beside the traverses.
/// </summary>
public sealed class EntityCollections
{
    /// <summary>
    /// Each failure reason is the constant's own name, so renaming a constant changes the text the
    /// failure result carries.
    /// </summary>
    private const string NoOutputFile = nameof(NoOutputFile);
    private const string NoTraverse = nameof(NoTraverse);

    /// <summary>Number of traverses among <paramref name="entities"/>.</summary>
    public static int CountTraverses(IEnumerable<ScEntity> entities) => SurveyReportDocument.Traverses(entities).Count();

    /// <summary>Number of set-along-boundary station markers among <paramref name="entities"/>.</summary>
    public static int CountStationMarkers(IEnumerable<ScEntity> entities) =>
        entities.Count(entity => SettingAlongBoundaryExporter.GetAppXDataText(entity) != null);

    public SettingOutReportExportResult Export(CadDrawing drawing, CadNodSidecarData sidecar, SettingOutReportDialogResult dialogResult) =>
        CreateSettingOutReport(drawing, sidecar, dialogResult);

    /// <summary>
    /// A null drawing or dialog result throws. A blank output path or no traverse returns a
    /// failure. The sidecar argument is not read.
    /// </summary>
    public SettingOutReportExportResult CreateSettingOutReport(CadDrawing drawing, CadNodSidecarData sidecar, SettingOutReportDialogResult dialogResult)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(dialogResult);
        if (string.IsNullOrWhiteSpace(dialogResult.OutputFilePath))
        {
            return SettingOutReportExportResult.CreateFailure(NoOutputFile);
        }

        List<ScPolyline> traverses = SelectTraverses(drawing, dialogResult.SelectionMode);
        if (traverses.Count == 0)
        {
            return SettingOutReportExportResult.CreateFailure(NoTraverse);
        }

        var document = new SurveyReportDocument.Builder();
        int traverseNumber = 0;
        foreach (ScPolyline traverse in traverses)
        {
            traverseNumber++;
            document.Paragraph(traverseNumber.ToString(CultureInfo.InvariantCulture) + " (" + traverse.LayerName + ")", bold: true);
            document.Table(
                new[] { string.Empty, string.Empty, string.Empty, string.Empty, Localization.StringTable.bXO(), Localization.StringTable.bso() },
                StationRows(traverse));
        }

        try
        {
            // The report is saved before the field notes. If writing the notes then fails, the
            // report file stays on disk while the result is a failure.
            document.Save(dialogResult.OutputFilePath);
            string? fieldNotesPath = null;
            // Field notes are optional. A blank path writes none and leaves the path null in the
            // result.
            if (!string.IsNullOrWhiteSpace(dialogResult.FieldNotesFilePath))
            {
                fieldNotesPath = dialogResult.FieldNotesFilePath;
                // File.WriteAllLines replaces any existing file at that path.
                File.WriteAllLines(fieldNotesPath, traverses.SelectMany(FieldNoteLines));
            }

            return new SettingOutReportExportResult(
                true,
                dialogResult.OutputFilePath,
                dialogResult.OutputFilePath,
                fieldNotesPath,
                traverses.Count,
                traverses.Count);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return SettingOutReportExportResult.CreateFailure(ex.Message);
        }
    }

    /// <summary>Field-note lines of the traverses chosen by <paramref name="mode"/>.</summary>
    public SettingOutFieldNotesBuildResult BuildFieldNotes(CadDrawing drawing, CadNodSidecarData sidecar, SettingOutReportSelectionMode mode)
    {
        List<ScPolyline> traverses = SelectTraverses(drawing, mode);
        if (traverses.Count == 0)
        {
            return SettingOutFieldNotesBuildResult.CreateFailure(NoTraverse);
        }

        List<string> lines = traverses.SelectMany(FieldNoteLines).ToList();
        // The second argument is the line count as invariant text.
        return new SettingOutFieldNotesBuildResult(true, lines.Count.ToString(CultureInfo.InvariantCulture), lines);
    }

    private static List<ScPolyline> SelectTraverses(CadDrawing drawing, SettingOutReportSelectionMode mode)
    {
        // Manual, picked and line-object modes use the current selection; the others take the
        // whole drawing.
        IEnumerable<ScEntity> source = mode is SettingOutReportSelectionMode.Manual
            or SettingOutReportSelectionMode.PickOnDrawing
            or SettingOutReportSelectionMode.SelectLineObjects
            ? drawing.Selection.SelectedEntities
            : drawing.Entities;
        return SurveyReportDocument.Traverses(source).ToList();
    }

    /// <summary>
    /// There is one row per vertex, not per course. An open traverse of 4 vertices has 3 courses,
    /// so row 4 has blank course cells. A closed loop of 4 has 4 courses, and row 4 leads back to
    /// station 1.
    /// </summary>
    private static IEnumerable<IReadOnlyList<string>> StationRows(ScPolyline traverse)
    {
        IReadOnlyList<SurveyReportDocument.Course> courses = SurveyReportDocument.Courses(traverse);
        for (int i = 0; i < traverse.Vertices.Count; i++)
        {
            ScPoint station = traverse.Vertices[i];
            SurveyReportDocument.Course? course = i < courses.Count ? courses[i] : null;
            yield return new[]
            {
                (i + 1).ToString(CultureInfo.InvariantCulture),
                station.PreciseY.ToString("F3", CultureInfo.InvariantCulture),
                station.PreciseX.ToString("F3", CultureInfo.InvariantCulture),
                course == null ? string.Empty : course.ToIndex.ToString(CultureInfo.InvariantCulture),
                course?.Measure.BearingText ?? string.Empty,
                course?.Measure.DistanceText ?? string.Empty
            };
        }
    }

    /// <summary>
    /// Each line holds from, to, azimuth to six decimals, distance to three, then the end station's
    /// Y and X. Invariant culture keeps the decimal point a dot, so the comma separator stays
    /// unambiguous.
    /// </summary>
    private static IEnumerable<string> FieldNoteLines(ScPolyline traverse)
    {
        foreach (SurveyReportDocument.Course course in SurveyReportDocument.Courses(traverse))
        {
            yield return string.Join(",",
                course.FromIndex.ToString(CultureInfo.InvariantCulture),
                course.ToIndex.ToString(CultureInfo.InvariantCulture),
                course.Measure.Azimuth.ToString("F6", CultureInfo.InvariantCulture),
                course.Measure.Distance.ToString("F3", CultureInfo.InvariantCulture),
                course.To.PreciseY.ToString("F3", CultureInfo.InvariantCulture),
                course.To.PreciseX.ToString("F3", CultureInfo.InvariantCulture));
        }
    }
}
