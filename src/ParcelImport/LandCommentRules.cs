namespace ParcelImport;

/// <summary>
/// Prefixes of the land comment items in a lot's XData.
/// </summary>
public static class LandCommentRules
{
    public const string XDataCommentDisplayPrefix = "CommentDisplay:";
    public const string XDataCommentPhysicalPrefix = "CommentPhysical:";
}
