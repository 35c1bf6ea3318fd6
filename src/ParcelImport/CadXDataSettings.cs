namespace ParcelImport;

/// <summary>
/// Prefixes of the tree order items in a lot's XData.
/// </summary>
public static class CadXDataSettings
{
    public const string XDataTreeOrderPrefix = "TreeOrder:";
    public const string XDataTreeOrderPrefixAlt = "TreeOrder=";
}
