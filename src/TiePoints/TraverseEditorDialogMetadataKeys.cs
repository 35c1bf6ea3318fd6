namespace TiePoints;

/// <summary>
/// Layers, styles, XData application name and text pieces of the traverse editor drawing.
/// </summary>
public static class TraverseEditorDialogMetadataKeys
{
    public const string AppName = "TraverseEditor";
    public const string PropertySection = "TraverseEditorProperties";

    // Layers and their styles. TraverseLayerName is the layer existing traverse polylines are
    // looked up on; TraverseLineLayerName is the one new lines are drawn on.
    public const string TraverseLayerName = "Traverse";
    public const string TraverseLineLayerName = "TraverseLine";
    public const string LoopStationLayerName = "TraverseStation";
    public const string ProposedPointLayerName = "ProposedPoint";
    public const string LayerColorName = "White";
    public const string EntityColorName = "ByLayer";
    public const string TraverseLineTypeName = "Continuous";
    public const string LoopStationLineTypeName = "Continuous";

    // Station labels and the row file.
    public const string TraverseStationPrefix = "T";
    public const string LoopStationMarkerSeparator = ":";
    public const string AlternateLabelSeparator = "=";
    public const string LoopStationMarkerSuffix = "";
    public const string FieldSeparator = ",";
}
