namespace GalriNor.App.Constants;

/// <summary>
/// Row layouts of the main view's text editor overlay and of its small prompt dialogs.
/// </summary>
public static class CadRenderDefaults
{
    /// <summary>
    /// Prompt layout: the message in row 0, a gap in row 1 and the buttons in row 2.
    /// </summary>
    public const string InitialMTextEditorRowDefinitions = "*,12,Auto";

    /// <summary>
    /// Multi-line editing: the formatting bar above the text box.
    /// </summary>
    public const string DefaultInlineEditorRowDefinitions = "Auto,*";

    /// <summary>
    /// Single-line editing: the formatting bar row collapses and the text box takes the rest.
    /// </summary>
    public const string DefaultDialogRowDefinitions = "0,*";
}
