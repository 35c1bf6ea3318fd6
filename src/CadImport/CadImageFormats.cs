namespace CadImport;

/// <summary>
/// Drawing file formats the DWG/DXF importer recognises; Unknown is empty.
/// </summary>
public static class CadImageFormats
{
    public const string Dwg = "DWG";
    public const string Dxf = "DXF";
    public const string Unknown = "";
}

/// <summary>
/// Kinds reported for entities the importer explodes into simple geometry.
/// </summary>
public static class LabelResources
{
    public const string CadGeometryHatch = "HATCH";
}
