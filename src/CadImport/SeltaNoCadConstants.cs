namespace CadImport;

/// <summary>
/// Names and defaults the DWG/DXF writer uses: the registered application, the metadata
/// dictionary and record, default styles and fonts, and the XData control-string values.
/// </summary>
public static class SeltaNoCadConstants
{
    public const string AppName = "SeltaNo";
    public const string SeltaNoCadMedataDictionaryName = "SELTANO_METADATA";
    public const string SeltaNoCadMedataEntryName = "SeltaNoMetadata";

    public const string DefaultLayer = "0";
    public const string DefaultTextStyle = "Standard";
    public const string DefaultFontFamily = "Arial";
    public const string DefaultFontStyle = "Regular";
    public const string DefaultFontFileName = "arial.ttf";
    public const string FallbackSHXFont = ".shx";

    // XData control strings: "}" closes a group, "{" opens one.
    public const string BooleanTrue = "}";
    public const string BooleanFalse = "{";
}
