namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Layer names of the parcel drawing that the corner commands look for and create. A corner label
/// layer is the prefix followed by the name of the polyline's layer.
/// </summary>
internal static class ParcelCadLayers
{
    public const string LotBoundary = nameof(LotBoundary);
    public const string CornerLabelPrefix = "Corner-";
    public const string CornerParcel = CornerLabelPrefix + "Parcel";
    public const string CornerLotBoundary = CornerLabelPrefix + LotBoundary;
    public const string CornerLot = CornerLabelPrefix + "Lot";
    public const string CornerSurveyBorder = CornerLabelPrefix + SurveyBorder;
    public const string CornerSideLines = CornerLabelPrefix + "SideLines";
    public const string CornerMeasurements = CornerLabelPrefix + "Measurements";
    public const string SurveyBorder = nameof(SurveyBorder);
}

/// <summary>
/// Layers whose corner labels are primary labels when a corner is inserted or removed.
/// </summary>
internal static class InsertRemoveCornerYAxisVerticalMode
{
    public const string ViewportRelativeLabel = nameof(ViewportRelativeLabel);
    public const string VerticalLabel = nameof(VerticalLabel);
    public const string BottomLabel = nameof(BottomLabel);
    public const string MiddleLabel = nameof(MiddleLabel);
}

/// <summary>
/// Corner actions typed at the insert/remove corner prompt; a reply matches by prefix.
/// </summary>
internal static class InsertRemoveCornerEditEngine
{
    public const string Add = "ADD";
    public const string Remove = "REMOVE";
}
