namespace CadImport;

/// <summary>
/// Where a text item read from a drawing came from.
/// </summary>
public static class SharedCadSourceTypeValues
{
    public const string Text = "Text";
    public const string MText = "MText";
    public const string Attribute = "Attribute";
    public const string BlockText = "BlockText";
}

/// <summary>
/// Layout names of text items read from a drawing.
/// </summary>
public static class SharedCadLayoutValues
{
    public const string ModelSpace = "Model";
}

/// <summary>
/// Drawing status shown for a boundary that does not close.
/// </summary>
public static class SharedCadBoundaryStatus
{
    public const string Open = "Open";
}
