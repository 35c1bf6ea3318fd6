namespace ParcelImport;

/// <summary>
/// Prefix of the text link line items in a lot's XData.
/// </summary>
public static class PlanoBatchRules
{
    public const string XDataTextLinkLinePrefix = "TextLinkLine:";
}
