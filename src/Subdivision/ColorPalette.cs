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
/// The narrative technical description: for each lot (closed polyline with lot info), one
/// paragraph that lists its courses from corner 1 by bearing and distance back to corner 1 and
/// gives its area, under the plan details of the request and above the signatories.
/// The two sidecar groups name the value lists of the drawing that are printed with the heading.
/// </summary>
public sealed class ColorPalette
{
    private const string NoOutputFile = nameof(NoOutputFile);
    private const string NoParcel = nameof(NoParcel);

    public NarrativeTechnicalDescriptionExportResult Export(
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
            return NarrativeTechnicalDescriptionExportResult.CreateFailure(NoOutputFile);
        }

        List<ScPolyline> parcels = SurveyReportDocument.Parcels(drawing.Entities).Where(parcel => ParcelImport.LotInfoBuilder.TryReadLotInfo(parcel, out _)).ToList();
        if (parcels.Count == 0)
        {
            return NarrativeTechnicalDescriptionExportResult.CreateFailure(NoParcel);
        }

        var document = new SurveyReportDocument.Builder();
        // Without a heading of its own, the technical description table's title.
        document.Heading(string.IsNullOrWhiteSpace(heading) ? Localization.StringTable.CYa() : heading);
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
        AddIfPresent(document, request.ApprovedSurveyPlanNo);
        AddIfPresent(document, request.ApprovedDate);
        AddIfPresent(document, request.SelectedBlock);

        foreach (ScPolyline parcel in parcels)
        {
            ParcelImport.LotInfoBuilder.TryReadLotInfo(parcel, out var lotInfo);
            document.Paragraph(lotInfo.LotNumber, bold: true);
            document.Paragraph(Narrative(parcel));
        }

        document.Paragraph(string.Empty);
        AddIfPresent(document, request.GeodeticEngineerName);
        AddIfPresent(document, request.PrcRegistrationNo);
        AddIfPresent(document, request.PrcRegistrationDate);
        AddIfPresent(document, request.ApprovingSignatoryName);
        AddIfPresent(document, request.ApprovingSignatoryPosition);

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
            parcels.Count.ToString(CultureInfo.InvariantCulture),
            outputPath,
            parcels.Count);
    }

    private static string Narrative(ScPolyline parcel)
    {
        // The courses and the area, with the distance unit and the area label and unit of the
        // technical description table.
        var text = new StringBuilder();
        foreach (SurveyReportDocument.Course course in SurveyReportDocument.Courses(parcel))
        {
            text.Append(course.FromIndex.ToString(CultureInfo.InvariantCulture)).Append('-').Append(course.ToIndex.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(course.Measure.BearingText).Append(", ").Append(course.Measure.DistanceText).Append(Localization.StringTable.Cxk()).Append("; ");
        }
        text.Append(Localization.StringTable.Cxj()).Append(Math.Abs(AreaCalculator.PolylineArea(parcel)).ToString("N2", CultureInfo.InvariantCulture)).Append(Localization.StringTable.CHx());
        return text.ToString();
    }

    private static void AddIfPresent(SurveyReportDocument.Builder document, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            document.Paragraph(value);
        }
    }
}
