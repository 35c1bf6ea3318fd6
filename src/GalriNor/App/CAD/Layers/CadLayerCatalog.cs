using CadImport;

namespace GalriNor.App.CAD.Layers;

/// <summary>
/// Names of the survey layers that commands draw on.
/// </summary>
public static class CadLayerCatalog
{
    /// <summary>Layer of the resultant lot polylines.</summary>
    public const string ResultantLot = DwgEnlargementEngine.ResultantLot;
}
