using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Survey;

namespace Subdivision;

/// <summary>
/// Builds one sketch plan per parcel: a project drawing holding the parcel's boundary with a
/// bearing and distance label on each line and, as the dialog asks, its parcel number and area,
/// then the certification status and the date prepared. The parcels are the closed polylines on
/// the lot layers of the chosen procedure, or the picked boundary lines when the dialog chose to
/// process a selection, that lot information marks; each plan is labelled and named by its lot
/// number and drawn on the parcel's layer. Labels follow the fixed scale, or the drawing's plot
/// scale when the scale is not fixed. A parcel that cannot be written is counted as failed and
/// the others go on.
/// </summary>
public sealed class SketchPlanBuilder
{
    private readonly SeltaNoProjectService projectService;

    public SketchPlanBuilder(SeltaNoProjectService? projectService = null)
    {
        this.projectService = projectService ?? new SeltaNoProjectService();
    }

    public async Task<MultiSketchPlanGenerationResult> GenerateAsync(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        MultiSketchPlanDialogResult options,
        string? drawingFilePath,
        Action<string>? executeScript,
        IReadOnlyList<ScPolyline>? selectedBoundaryLines)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(options);
        bool complexProcedure = options.Procedure.Equals(Localization.StringTable.WI(), StringComparison.OrdinalIgnoreCase);
        var lotInfoBuilder = new ParcelImport.LotInfoBuilder();
        List<ScPolyline> parcels = (selectedBoundaryLines ?? SurveyReportDocument.Parcels(drawing.Entities)
                .Where(polyline => lotInfoBuilder.HasLayerName(polyline.LayerName, complexProcedure)).ToList())
            .Where(polyline => polyline.IsClosed && polyline.Vertices.Count > 2 && ParcelImport.LotInfoBuilder.TryReadLotInfo(polyline, out _))
            .ToList();
        string folder = ResolveOutputFolder(options, drawingFilePath);
        if (parcels.Count == 0)
        {
            return new MultiSketchPlanGenerationResult(false, Localization.StringTable.Cxi(), folder, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>());
        }

        Directory.CreateDirectory(folder);
        // Label height follows the plot scale: 1:1000 gives 2.5 units, as on the plotted sheet.
        bool fixedScale = options.ScaleMode.Equals(Localization.StringTable.Wm(), StringComparison.OrdinalIgnoreCase);
        float textHeight = (float)(ParseScale(fixedScale ? options.FixedScale : SidecarStore.GetPrimaryLabel(sidecar)) / 400.0);
        string stem = string.IsNullOrWhiteSpace(drawingFilePath) ? "SketchPlan" : Path.GetFileNameWithoutExtension(drawingFilePath);
        var outputFiles = new List<string>();
        var messages = new List<string>();
        foreach (ScPolyline parcel in parcels)
        {
            ParcelImport.LotInfoBuilder.TryReadLotInfo(parcel, out var lotInfo);
            string label = string.IsNullOrWhiteSpace(options.BlockNo)
                ? lotInfo.LotNumber
                : options.BlockNo + "-" + lotInfo.LotNumber;
            string path = Path.Combine(folder, stem + "_SP_" + label + SeltaNoProjectService.ProjectFileExtension);
            try
            {
                CadDrawing sketch = BuildSketch(parcel, label, options, textHeight);
                await projectService.SaveProjectAsync(path, sketch, Path.GetFileNameWithoutExtension(path), null, sidecar, null);
                outputFiles.Add(path);
                executeScript?.Invoke(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                messages.Add(ex.Message);
            }
        }

        int failed = parcels.Count - outputFiles.Count;
        string message = outputFiles.Count.ToString(CultureInfo.InvariantCulture);
        return new MultiSketchPlanGenerationResult(failed == 0, message, folder, parcels.Count, outputFiles.Count, failed, outputFiles, messages);
    }

    private static CadDrawing BuildSketch(ScPolyline parcel, string label, MultiSketchPlanDialogResult options, float textHeight)
    {
        var sketch = new CadDrawing();
        string sketchLayer = parcel.LayerName;
        var entities = new List<ScEntity> { new ScPolyline(parcel.Vertices, sketchLayer, isClosed: true, bulges: parcel.Bulges) };
        foreach (SurveyReportDocument.Course course in SurveyReportDocument.Courses(parcel))
        {
            var middle = new ScPoint((course.From.PreciseX + course.To.PreciseX) / 2.0, (course.From.PreciseY + course.To.PreciseY) / 2.0);
            entities.Add(new ScDText(middle, course.Measure.BearingText + "  " + course.Measure.DistanceText, textHeight, sketchLayer, "ByLayer", "ByLayer"));
        }

        ScPoint centre = new(parcel.Vertices.Average(v => v.PreciseX), parcel.Vertices.Average(v => v.PreciseY));
        if (options.LabelParcelNo)
        {
            entities.Add(new ScDText(centre, label, textHeight * 1.5f, sketchLayer, "ByLayer", "ByLayer"));
        }
        if (options.LabelArea)
        {
            string area = Math.Abs(AreaCalculator.PolylineArea(parcel)).ToString("N2", CultureInfo.InvariantCulture) + Localization.StringTable.CHx();
            entities.Add(new ScDText(centre.Translate(0.0, -2.0 * textHeight), area, textHeight, sketchLayer, "ByLayer", "ByLayer"));
        }
        entities.Add(new ScDText(centre.Translate(0.0, -4.0 * textHeight), options.CertificationStatus, textHeight, sketchLayer, "ByLayer", "ByLayer"));
        entities.Add(new ScDText(centre.Translate(0.0, -6.0 * textHeight), options.DatePrepared, textHeight, sketchLayer, "ByLayer", "ByLayer"));
        sketch.AddEntities(entities);
        return sketch;
    }

    private static string ResolveOutputFolder(MultiSketchPlanDialogResult options, string? drawingFilePath)
    {
        if (!string.IsNullOrWhiteSpace(options.SketchPlanLocation))
        {
            return options.SketchPlanLocation;
        }
        string? folder = string.IsNullOrWhiteSpace(drawingFilePath) ? null : Path.GetDirectoryName(drawingFilePath);
        return Path.Combine(folder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SketchPlans");
    }

    private static double ParseScale(string? text)
    {
        string value = (text ?? string.Empty).Trim();
        int colon = value.IndexOf(':');
        if (colon >= 0)
        {
            value = value[(colon + 1)..];
        }
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double scale) && scale > 0 ? scale : 1000.0;
    }
}
