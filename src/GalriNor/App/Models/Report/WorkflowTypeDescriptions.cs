namespace GalriNor.App.Models.Report;

/// <summary>
/// Workflow type values stored with a report record.
/// </summary>
public static class WorkflowTypeDescriptions
{
    public const string LdcReconstruction = "LdcReconstruction";
    public const string Subdivision = "Subdivision";
}
