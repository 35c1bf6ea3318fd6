using Localization;

namespace GalriNor.App.Models.Survey;

/// <summary>
/// Default layer of inserted map images, the one the orthophoto import dialog selects first.
/// </summary>
public static class DefaultMapLayerResolver
{
    public static string OrthophotoLayerName => StringTable.CfE();
}
