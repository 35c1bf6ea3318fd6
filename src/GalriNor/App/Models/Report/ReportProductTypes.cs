namespace GalriNor.App.Models.Report;

/// <summary>
/// Product types stored with a report record.
/// </summary>
public static class ReportProductTypes
{
    public const string LdcReconstruction = "LdcReconstruction";
    public const string Subdivision = "Subdivision";
}
