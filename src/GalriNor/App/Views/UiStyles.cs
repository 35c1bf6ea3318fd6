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
    public const string DialogClass = "Dialog";
    public const string GroupBorderClass = "GroupBorder";
    public const string GroupHeaderTextClass = "GroupHeaderText";
    public const string SectionBorderClass = "SectionBorder";
    public const string SharpClass = "Sharp";
    public const string TopGroupBorderClass = "TopGroupBorder";
    public const string TopToggleClass = "TopToggle";

    // Resource keys of the brushes that colour the signatory panel and its action buttons.
    public const string AbbreviationsBackgroundResource = "AbbreviationsBackgroundBrush";
    public const string DialogAccentBackgroundResource = "DialogAccentBackgroundBrush";
    public const string DialogAccentForegroundResource = "DialogAccentForegroundBrush";
    public const string HelpBackgroundResource = "HelpBackgroundBrush";
    public const string LinkBackgroundResource = "LinkBackgroundBrush";
    public const string PanelBackgroundResource = "PanelBackgroundBrush";
}
