/*
 * Constants for the main view's save prompt and property dialogs: display texts, style class
 * names, and fragments of view-model property names. Only the accent button class is read from the
 * string table; every other value is fixed when compiled.
 */
namespace GalriNor.App.Views;

/// <summary>
/// Texts, style classes and name parts that the main view's save prompt and property dialogs use.
/// </summary>
internal static class CadMessageCatalog
{
    /// <summary>
    /// Each text entry from here to the inline editor message holds its own name as its value.
    /// </summary>
    public const string SaveChangesTitle = nameof(SaveChangesTitle);
    public const string SaveChangesToDrawingPrompt = nameof(SaveChangesToDrawingPrompt);
    public const string SaveAction = nameof(SaveAction);
    public const string DontSaveAction = nameof(DontSaveAction);
    public const string CancelAction = nameof(CancelAction);
    public const string DialogNoEditableSettings = nameof(DialogNoEditableSettings);
    public const string DialogNoActionsAvailable = nameof(DialogNoActionsAvailable);
    public const string FailedToOpenInlineMTextEditor = nameof(FailedToOpenInlineMTextEditor);

    // Style classes
    public const string DialogCaption = "DialogCaption";
    public const string DialogCheckBox = "DialogCheckBox";
    public const string DialogHint = "DialogHint";
    /// <summary>
    /// Because it comes from the string table, this cannot be const. It is read once, when the
    /// class is first initialized.
    /// </summary>
    public static readonly string AccentButtonClass = global::Localization.StringTable.AccentButtonClass();

    // Parts of view-model property names
    public const string CommandPropertySuffix = "Command";
    /// <summary>
    /// These action names carry no suffix; CommandPropertySuffix is kept separate.
    /// </summary>
    public const string OkActionName = "Ok";
    public const string AddActionName = "Add";
    public const string AcceptActionName = "Accept";
    public const string SaveActionName = "Save";
}
