/*
 * Holds one audit finding as a flat set of display strings, filled from a report `Finding` by the
 * static factory.
 */
using CloudSync2;

namespace GalriNor.App.ViewModels;

public sealed class AuditReportDrawingFindingViewModel
{
    public string Severity { get; init; } = string.Empty;

    public string Category { get; init; } = string.Empty;

    public string Parcel { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string DrawingSource { get; init; } = string.Empty;

    public string ExpectedValue { get; init; } = string.Empty;

    public string DrawingStatus { get; init; } = string.Empty;

    public string ReportStatus { get; init; } = string.Empty;

    public string Layer { get; init; } = string.Empty;

    public string Handle { get; init; } = string.Empty;

    public string Recommendation { get; init; } = string.Empty;

    /// <summary>
    /// Copies the eleven string fields across unchanged, with no formatting or checks. Every
    /// property is set here, so a null in the finding replaces the empty-string default.
    /// </summary>
    public static AuditReportDrawingFindingViewModel FromReportFinding(Finding finding)
    {
        return new AuditReportDrawingFindingViewModel
        {
            Severity = finding.Severity,
            Category = finding.Category,
            Parcel = finding.Parcel,
            Message = finding.Message,
            DrawingSource = finding.DrawingSource,
            ExpectedValue = finding.ExpectedValue,
            DrawingStatus = finding.DrawingStatus,
            ReportStatus = finding.ReportStatus,
            Layer = finding.Layer,
            Handle = finding.Handle,
            Recommendation = finding.Recommendation
        };
    }
}
