namespace GalriNor.App.Views;

/// <summary>
/// Texts, style classes and name parts that the main view's save prompt and property dialogs use.
/// </summary>
internal static class CadMessageCatalog
{
    public const string SaveChangesTitle = "Save changes";
    public const string SaveChangesToDrawingPrompt = "Save changes to the drawing?";
    public const string SaveAction = "Save";
    public const string DontSaveAction = "Don't save";
    public const string CancelAction = "Cancel";
    public const string DialogNoEditableSettings = "There are no settings to edit.";
    public const string DialogNoActionsAvailable = "There are no actions available.";
    public const string FailedToOpenInlineMTextEditor = "Failed to open the inline MText editor: ";

    // Style classes
    public const string DialogCaption = "DialogCaption";
    public const string DialogCheckBox = "DialogCheckBox";
    public const string DialogHint = "DialogHint";
    public static readonly string AccentButtonClass = global::Localization.StringTable.AccentButtonClass();

    // Parts of view-model property names
    public const string CommandPropertySuffix = "Command";
    public const string OkActionName = "Ok";
    public const string AddActionName = "Add";
    public const string AcceptActionName = "Accept";
    public const string SaveActionName = "Save";
}
