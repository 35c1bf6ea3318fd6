using Collections;
using Geometry;
using GalriNor.App.CAD.Commands;

namespace CadImport;

public static class CursorModeMapper {
    /// <summary>
    /// The size mode decides first; only Fixed falls through to inspect the command, and any
    /// unlisted mode yields Label.
    /// </summary>
    public static DialogItemKind GetCursorMode(ICadCommand command, bool ignoreCommand, DialogSizeMode sizeMode) {
        switch (sizeMode) {
            case DialogSizeMode.Auto:
                return DialogItemKind.Combo;
            case DialogSizeMode.Stretch:
            case DialogSizeMode.Minimum:
                return DialogItemKind.Spin;
            case DialogSizeMode.Fixed:
                break;
            default:
                return DialogItemKind.Label;
        }

        if (command == null || ignoreCommand)
            return DialogItemKind.Label;
        // Tested before the interface checks, so a SelectCommand gets Textbox even if it also
        // provides its own cursor mode.
        if (command is SelectCommand)
            return DialogItemKind.Textbox;
        // A command's own cursor mode overrides the selection, window and object pick states
        // checked below.
        if (command is ICursorModeProvider provider)
            return provider.CursorMode;
        if (command is IObjectSelectionCommand selection && selection.IsSelectingObjects)
            return DialogItemKind.Checkbox;
        if (command is IWindowPickCommand windowPick && windowPick.IsPickingWindow)
            return DialogItemKind.Radio;
        if (command is IObjectPickCommand objectPick && objectPick.IsPickingObject)
            return DialogItemKind.Textbox;
        // Any other command, including one whose pick flags are all false, ends here.
        return command is PanCommand ? DialogItemKind.Progress : DialogItemKind.List;
    }

    public static bool IsInteractiveMode(DialogItemKind mode) {
        var value = (int)mode;
        // Zero counts as both interactive and idle; 1 and 2 are idle only, and values above 12 are
        // neither.
        return value == 0 || value is >= 3 and <= 12;
    }

    public static bool IsIdleMode(DialogItemKind mode) {
        var value = (int)mode;
        return value is >= 0 and <= 2;
    }
}
