namespace App.LotAdjustment;

/// <summary>
/// XData of point blocks: the application name and the "key=value" items. The prefixes carry
/// the "=" themselves, so an item is the prefix followed by its value, the form the point
/// creation command writes.
/// </summary>
public static class CadPointBlockXData
{
    public const string ApplicationName = "Point_Label";
    public const string PointNumberPrefix = "Name=";
    public const string ElevationPrefix = "Elevation=";
    public const string CodePrefix = "Code=";
    public const string DescriptionPrefix = "Description=";
    public const string PointGroupPrefix = "Group=";
    public const string ValueSeparator = "";
}

/// <summary>
/// The layer the point number labels are drawn on.
/// </summary>
public static class PointLabelsService
{
    public const string PointLabelsLayerName = GalriNor.App.CAD.Commands.CadStyleDefaults.PointNumbersLayer;
}
