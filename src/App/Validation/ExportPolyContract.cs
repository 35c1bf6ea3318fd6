namespace GalriNor.App.Services.Survey;

/// <summary>
/// Values of the polyline JSON export: the colour methods written for each entity, the names
/// that read as by-layer or by-block colours, the default XData application and the message of
/// an invalid output path.
/// </summary>
public static class ExportPolyContract
{
    public const string ColorMethodByLayer = "ByLayer";
    public const string ColorMethodByLayerAlias = "BYLAYER";
    public const string ColorMethodByBlock = "ByBlock";
    public const string ColorMethodByBlockAlias = "BYBLOCK";
    public const string ColorMethodIndex = "Index";
    public const string ColorMethodTrueColor = "TrueColor";
    public const string DefaultXDataApplicationName = "ACAD";
    public const string InvalidPathErrorMessage = nameof(InvalidPathErrorMessage);
}
