namespace GalriNor.App.Models.Report;

/// <summary>
/// Outcome values stored with a report record.
/// </summary>
public static class OutcomeValues
{
    public const string Generated = "Generated";
}
