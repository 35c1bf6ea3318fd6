namespace GalriNor.App.Models.Report;

/// <summary>
/// Outcome types stored with a report record.
/// </summary>
public static class OutcomeTypes
{
    public const string LdcReconstruction = "LdcReconstruction";
}
