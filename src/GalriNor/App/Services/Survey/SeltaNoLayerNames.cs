namespace GalriNor.App.Services.Survey;

/// <summary>
/// Layers that imported survey lines go to, by the colour they carried in the survey file.
/// </summary>
public static class SeltaNoLayerNames
{
    public const string Black = nameof(Black);
    public const string BlueNew = nameof(BlueNew);
    public const string BlueOld = nameof(BlueOld);
    public const string Red = nameof(Red);
    public const string Other = nameof(Other);
}
