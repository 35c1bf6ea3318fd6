/*
 * Declares the shared property names, operators and apply modes used for quick-select filtering.
 */
namespace GalriNor.App.Models.Selection;

/// <summary>
/// Holds the display strings of the filterable properties. Matching against these constants keeps
/// callers on the same text, including the spaces in "Block Name" and "XData Application".
/// </summary>
public static class SelectionFilterConstants
{
    public const string AllObjects = "All Objects";
    public const string Layer = "Layer";
    public const string Color = "Color";
    public const string Linetype = "Linetype";
    public const string Lineweight = "Lineweight";
    public const string BlockName = "Block Name";
    public const string Text = "Text";
    public const string Area = "Area";
    public const string Length = "Length";
    public const string XDataApplication = "XData Application";
    public const string XData = "XData";
}

/// <summary>
/// Equal is value 0, the default, so an operator that is never set compares for equality.
/// </summary>
public enum FilterOperator
{
    Equal,
    NotEqual,
    GreaterThan,
    LessThan,
    GreaterThanOrEqual,
    LessThanOrEqual,
    Wildcard,
    SelectAll,
    Contains
}

public enum QuickSelectApplyMode
{
    Include,
    Exclude,
    ApplyToAll,
    SelectedOnly
}

public enum QuickSelectApplyScope
{
    EntireDrawing,
    CurrentSelection,
    Property,
    Check
}
