using Avalonia.Media;

namespace GalriNor.App.Views;

/// <summary>
/// Style class names of the group, label and radio controls that the LN-style panels build.
/// </summary>
internal static class BorlandLnPanelFactory
{
    public const string GroupClass = "BorlandLnGroup";
    public const string GroupLabelClass = "BorlandLnGroupLabel";
    public const string LabelClass = "BorlandLnLabel";
    public const string RadioButtonClass = "BorlandLnRadioButton";
}

/// <summary>
/// Font shared by the app-style panels: the theme's default font.
/// </summary>
internal static class BorlandAppPanelFactory
{
    public static FontFamily FontFamily => FontFamily.Default;
}

/// <summary>
/// Style class of the outer container of the modal-style panels.
/// </summary>
internal static class BorlandModalPanelFactory
{
    public const string ContainerClass = "BorlandModalContainer";
}
