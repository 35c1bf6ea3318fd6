namespace GalriNor.App.Models.Report;

/// <summary>
/// Report kinds stored with a report record.
/// </summary>
public static class ReportKinds
{
    public const string LdcReconstruction = "LdcReconstruction";
}
