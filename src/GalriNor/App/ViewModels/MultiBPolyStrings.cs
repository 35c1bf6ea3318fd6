namespace GalriNor.App.ViewModels;

/// <summary>
/// Starting values of the multiple boundary polyline dialog: the output layer, the smallest area
/// kept (zero keeps every region) and the grid step it reports.
/// </summary>
internal static class MultiBPolyDefaults
{
    public const string OutputLayerName = "MultiBPoly";
    public const string MinAreaThresholdText = "0";
    public const string GridStepText = "1";
}

/// <summary>
/// Status and validation texts of the multiple boundary polyline dialog. Each holds its own name,
/// since the text itself is not in the source.
/// </summary>
internal static class MultiBPolyStrings
{
    public const string SelectModeStatus = nameof(SelectModeStatus);
    public const string SelectModeDetail = nameof(SelectModeDetail);
    public const string LayerModeStatus = nameof(LayerModeStatus);
    public const string AllModeStatus = nameof(AllModeStatus);
    public const string ValidationLayerRequired = nameof(ValidationLayerRequired);
    public const string ValidationOutputLayerRequired = nameof(ValidationOutputLayerRequired);
    public const string ValidationMinAreaInvalid = nameof(ValidationMinAreaInvalid);
}
