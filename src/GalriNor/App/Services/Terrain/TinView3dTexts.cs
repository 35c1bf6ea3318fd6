namespace GalriNor.App.Services.Terrain;

/// <summary>
/// Texts of the 3D TIN view, looked up by key. Their text is not in the source, so each lookup
/// answers its own key (an unknown font family falls back to the default typeface).
/// </summary>
internal static class TinView3dTexts
{
    public static string AcadLoc0(string key) => key;
}
