namespace Geometry;

/// <summary>
/// Prefix of the lot id value on MARC lot entities.
/// </summary>
public static class ScMarceDataHelper
{
    public const string AppName = "MarcLot:";
}
