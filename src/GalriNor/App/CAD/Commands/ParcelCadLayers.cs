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
