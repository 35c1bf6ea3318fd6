namespace Geometry;

/// <summary>
/// Colour name that makes an entity take its layer's colour.
/// </summary>
public static class CadBlockTableRecord
{
    public const string ByLayerColor = "ByLayer";
}
