namespace Subdivision;

/// <summary>
/// Keys of the table metadata that TitleTableBuilder stores with a drawn table.
/// </summary>
public static class CadTableService
{
    /// <summary>
    /// Every key's value is its own name, so metadata stored under a key is found only while that
    /// string stays as it is.
    /// </summary>
    public const string ColorKey = "ColorKey";
    public const string ColumnWidthsKey = "ColumnWidthsKey";
    public const string CreatedAtKey = "CreatedAtKey";
    public const string CreatedByKey = "CreatedByKey";
    /// <summary>
    /// This is a font name rather than a key. It sits beside the font keys.
    /// </summary>
    public const string DefaultFont = "Arial";
    public const string DefaultFontKey = "DefaultFontKey";
    public const string EntityCountKey = "EntityCountKey";
    public const string FontKey = "FontKey";
    public const string LayerKey = "LayerKey";
    public const string ParentHandlesKey = "ParentHandlesKey";
    public const string RecordCountKey = "RecordCountKey";
    public const string RowHeightKey = "RowHeightKey";
    public const string SaveDateKey = "SaveDateKey";
    public const string SaveHandlesKey = "SaveHandlesKey";
    public const string SidecarKey = "SidecarKey";
    public const string TableTypeKey = "TableTypeKey";
    public const string TextHeightKey = "TextHeightKey";
}
