namespace App.LotAdjustment;

/// <summary>
/// XData of point blocks as the point import writes them (TopoPointImporter): its application
/// name and its items, in its order. The prefixes carry the ":" themselves, so an item is the
/// prefix followed by its value.
/// </summary>
public static class CadPointBlockXData
{
    public const string ApplicationName = App.Validation.TopoPointImporter.ImportPointsCommand;
    public const string PointGroupPrefix = "@PID:";
    public const string PointTypePrefix = "@PTYPE:";
    public const string TinablePrefix = "@TINABLE:";
    public const string PointNumberPrefix = "@CODE:";
    public const string DescriptionPrefix = "@DESC:";
    public const string ValueSeparator = "";
}

/// <summary>
/// The layer the point import (TopoPointImporter) draws the point labels on.
/// </summary>
public static class PointLabelsService
{
    public const string PointLabelsLayerName = App.Validation.TopoPointImporter.PointLabelLayer;
}
