namespace GalriNor.App.Models.Report;

/// <summary>
/// Workflow selection type ids stored with a report record.
/// </summary>
public static class WorkflowSelectionTypeIds
{
    public const string BoundaryReconstruction = "BoundaryReconstruction";
    public const string Subdivision = "Subdivision";
}
