namespace GalriNor.App.Models.Survey;

/// <summary>
/// Starting values of the drainage drop-point generation, the same the raindrop dialog starts
/// with before a surface suggests its own, and the layer the raindrop command traces on.
/// </summary>
public static class RainDropEngine
{
    public const int DefaultDropCountPerDrawing = 120;

    public const decimal DefaultStepLengthMeters = 1.000m;

    public const int DefaultMaxSteps = 500;

    public const string DefaultFlowLayerName = "GM_Raindrop";
}
