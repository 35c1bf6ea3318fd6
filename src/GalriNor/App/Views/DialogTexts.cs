namespace GalriNor.App.Views;

/// <summary>
/// Texts of the TIN section line-style dialog. Their text is not in the source, so each entry
/// answers its own name.
/// </summary>
internal static class FormCalcResources
{
    public static string TinSectionLineStyleDialogTitle() => nameof(TinSectionLineStyleDialogTitle);
    public static string TinSectionDialogColorLabel() => nameof(TinSectionDialogColorLabel);
    public static string TinSectionDialogLineStyleLabel() => nameof(TinSectionDialogLineStyleLabel);
    public static string OkButton() => nameof(OkButton);
    public static string CancelButton() => nameof(CancelButton);
}

/// <summary>
/// Shared button texts; each entry answers its own name.
/// </summary>
internal static class AppLocalizations
{
    public static string CommonOk => nameof(CommonOk);
}

/// <summary>
/// Help topic names that the preferences dialog opens.
/// </summary>
internal static class GuiStrings
{
    public const string Preferences_CommandHelp = "PREFERENCES";
}

/// <summary>
/// File-type filters of the JSON import pickers.
/// </summary>
internal static class FileDialogModel
{
    public const string Json = "*.json";
}
