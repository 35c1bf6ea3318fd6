using Localization;

namespace GalriNor.App.CAD.Annotation;

/// <summary>
/// Preference keys of the text height factors that the geo labels scale by (see
/// PreferencesSidecar.ComputeScaleFactor); the preferences dialog writes them.
/// </summary>
public static class ScSettings
{
    /// <summary>Factor of the parcel name label.</summary>
    public static string TextHeightPoint => StringTable.LotNoFactorKey();

    /// <summary>Factor of the area label.</summary>
    public static string TextHeight => StringTable.AreaFactorKey();
}
