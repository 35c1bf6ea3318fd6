namespace GalriNor.App.ViewModels;

/// <summary>
/// Label styles of the corner number dialog. Each style is named after the dialog property that
/// selects it, so the property change raised under a style name reaches that property.
/// </summary>
internal static class LabelCornerNosStyles
{
    public const string Alley = nameof(Alley);
    public const string BlockLot = nameof(BlockLot);
    public const string ConsolidationBoundary = nameof(ConsolidationBoundary);
    public const string MotherLot = nameof(MotherLot);
    public const string ResultantLot = nameof(ResultantLot);
    public const string RoadLot = nameof(RoadLot);
}
