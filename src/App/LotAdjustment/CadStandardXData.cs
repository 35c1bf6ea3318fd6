namespace GalriNor.App.TextFont;

/// <summary>
/// The XData application of setting-out point markers.
/// </summary>
public static class CadStandardXData
{
    public const string ApplicationName = "SetoutPoint";
}

/// <summary>
/// Keys of the drawing metadata the setting-out table reads: table and label scale, and the error
/// class that sets its decimal places.
/// </summary>
public static class CadNodMetadata
{
    public const string TableScale = "TableScale";
    public const string LabelScale = "LabelScale";
    public const string ErrorClass = "ErrorClass";
}
