namespace GalriNor.App.CAD.Services;

/// <summary>
/// XData application names that the drawing's own commands write and the exports read back.
/// </summary>
public static class CadFormatConstants
{
    /// <summary>Application of the setting-out point markers, which carry the point number.</summary>
    public const string PrimaryAppName = global::GalriNor.App.TextFont.CadStandardXData.ApplicationName;
}
