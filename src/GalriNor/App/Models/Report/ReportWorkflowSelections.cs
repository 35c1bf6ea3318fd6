namespace GalriNor.App.Models.Report;

/// <summary>
/// Workflow selections stored with a report record.
/// </summary>
public static class ReportWorkflowSelections
{
    public const string SubdivisionAreaPreview = "SubdivisionAreaPreview";
    public const string SubdivisionLayoutPreview = "SubdivisionLayoutPreview";
}
