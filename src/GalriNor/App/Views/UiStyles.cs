namespace GalriNor.App.Views;

/// <summary>
/// Style class names that the code-built panels put on their controls; the app styles select on
/// the same names.
/// </summary>
internal static class UiStyles
{
    public const string AndroidPopupFieldClass = "AndroidPopupField";
    public const string CharcoalTextClass = "CharcoalText";
    public const string CharcoalValueClass = "CharcoalValue";
    public const string GroupBorderClass = "GroupBorder";
    public const string GroupHeaderTextClass = "GroupHeaderText";
    public const string TopGroupBorderClass = "TopGroupBorder";
    public const string TopToggleClass = "TopToggle";
}
