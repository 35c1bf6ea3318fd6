using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CadImport;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models.Survey;

namespace Subdivision;

/// <summary>
/// The narrative technical description: for each parcel (closed polyline) of the drawing, one
/// paragraph that walks its boundary from corner 1 by bearing and distance back to the point of
/// beginning and gives its area, under the plan details of the request and above the signatories.
/// The two sidecar groups name the value lists of the drawing that are printed with the heading.
/// </summary>
public sealed class ColorPalette
{
    public NarrativeTechnicalDescriptionExportResult A(
        CadDrawing drawing,
        CadNodSidecarData sidecar,
        NarrativeTechnicalDescriptionRequest request,
        string outputPath,
        string primaryGroup,
        string secondaryGroup,
        string heading)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return NarrativeTechnicalDescriptionExportResult.CreateFailure("No output file was given for the technical description.");
        }

        List<ScPolyline> parcels = SurveyReportDocument.Parcels(drawing.Entities).ToList();
        if (parcels.Count == 0)
        {
            return NarrativeTechnicalDescriptionExportResult.CreateFailure("No parcel (closed polyline) was found in the drawing.");
        }

        var document = new SurveyReportDocument.Builder();
        document.Heading(string.IsNullOrWhiteSpace(heading) ? "Technical description" : heading);
        var groupValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string group in new[] { primaryGroup, secondaryGroup }.Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (KeyValuePair<string, string> item in SidecarStore.CollectStringValues(sidecar, group))
            {
                groupValues[item.Key] = item.Value;
            }
        }
        foreach (KeyValuePair<string, string> item in groupValues.Where(item => !string.IsNullOrWhiteSpace(item.Value)))
        {
            document.Paragraph(item.Key + ": " + item.Value);
        }
        AddIfPresent(document, "Approved survey plan no.", request.ApprovedSurveyPlanNo);
        AddIfPresent(document, "Approved", request.ApprovedDate);
        AddIfPresent(document, "Block", request.SelectedBlock);

        int parcelNumber = 0;
        foreach (ScPolyline parcel in parcels)
        {
            parcelNumber++;
            document.Paragraph("Parcel " + parcelNumber.ToString(CultureInfo.InvariantCulture), bold: true);
            document.Paragraph(Narrative(parcel));
        }

        document.Paragraph(string.Empty);
        AddIfPresent(document, "Geodetic engineer", request.GeodeticEngineerName);
        AddIfPresent(document, "PRC registration no.", request.PrcRegistrationNo);
        AddIfPresent(document, "PRC registration date", request.PrcRegistrationDate);
        AddIfPresent(document, "Approved by", request.ApprovingSignatoryName);
        AddIfPresent(document, "Position", request.ApprovingSignatoryPosition);

        try
        {
            document.Save(outputPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return NarrativeTechnicalDescriptionExportResult.CreateFailure(ex.Message);
        }

        return new NarrativeTechnicalDescriptionExportResult(
            true,
            "Technical description written for " + parcels.Count.ToString(CultureInfo.InvariantCulture) + " parcel(s).",
            outputPath,
            parcels.Count);
    }

    private static string Narrative(ScPolyline parcel)
    {
        var text = new StringBuilder("Beginning at corner 1");
        foreach (SurveyReportDocument.Course course in SurveyReportDocument.Courses(parcel))
        {
            text.Append("; thence ").Append(course.Measure.BearingText).Append(", ").Append(course.Measure.DistanceText).Append(" m to ");
            text.Append(course.ToIndex == 1 ? "the point of beginning" : "corner " + course.ToIndex.ToString(CultureInfo.InvariantCulture));
        }
        text.Append(", containing an area of ").Append(Math.Abs(AreaCalculator.PolylineArea(parcel)).ToString("N2", CultureInfo.InvariantCulture)).Append(" square meters.");
        return text.ToString();
    }

    private static void AddIfPresent(SurveyReportDocument.Builder document, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            document.Paragraph(label + ": " + value);
        }
    }
}
