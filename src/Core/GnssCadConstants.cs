namespace Core;

/// <summary>
/// Layer, style and number formats of the GNSS results drawn into the CAD document.
/// </summary>
public static class GnssCadConstants
{
    public const string BaselineLayerName = "BaselineLayerName";
    public const string CoordinateFormat = "0.000000000";
    public const string HeightFormat = "0.000";
    public const string TableLayerName = "TableLayerName";
    public const string TextStyleName = "TextStyleName";
}
