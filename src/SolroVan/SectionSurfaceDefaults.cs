namespace SolroVan;

/// <summary>
/// Display defaults of a surface row in the cross-section picker: a surface without its own
/// colour or line type follows its layer.
/// </summary>
public static class SectionSurfaceDisplayDefaults
{
    public const string DefaultDisplayColor = "ByLayer";
    public const string DefaultLineStyle = "ByLayer";
}

/// <summary>
/// The name shown for a TIN surface that has none.
/// </summary>
public static class TinSurfaceNameDefaults
{
    public const string UnnamedTinSurfaceName = "Unnamed";
}
