namespace GalriNor.App.Models.Report;

/// <summary>
/// Sizing modes stored with a subdivision record.
/// </summary>
public static class SubdivisionSizingModeValues
{
    public const string AverageLotSize = "AverageLotSize";
    public const string NumberOfLots = "NumberOfLots";
}
