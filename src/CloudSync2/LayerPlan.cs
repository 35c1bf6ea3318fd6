namespace CloudSync2;

/// <summary>
/// XData application name of the boundary metadata.
/// </summary>
public static class LayerPlan
{
    public const string BoundaryMetadataApplicationName = "BoundaryMetadataApplicationName";
}
