namespace GalriNor.App.Models.Report;

/// <summary>
/// Workflow selection values stored with a report record.
/// </summary>
public static class WorkflowSelectionValues
{
    public const string ReconstructLdcBoundary = "ReconstructLdcBoundary";
}
