/*
 * Maps the selection shape mode and the active command to a cursor mode. Only the Fixed shape mode
 * defers to the command, whose type and picking state are tested in a fixed order. The two
 * predicates classify modes by their underlying integer values.
 */
using Collections;
using Geometry;
using GalriNor.App.CAD.Commands;

namespace CadImport;

public static class CursorModeMapper {
    /// <summary>
    /// Auto, Stretch and Minimum decide the mode without looking at the command, and unknown shape
    /// values fall to Label.
    /// </summary>
    public static CadCursorMode GetCursorMode(ICadCommand command, bool ignoreCommand, SelectionShapeMode sizeMode) {
        switch (sizeMode) {
            case SelectionShapeMode.Auto:
                return CadCursorMode.Combo;
            case SelectionShapeMode.Stretch:
            case SelectionShapeMode.Minimum:
                return CadCursorMode.Spin;
            case SelectionShapeMode.Fixed:
                break;
            default:
                return CadCursorMode.Label;
        }

        if (command == null || ignoreCommand)
            return CadCursorMode.Label;
        // SelectCommand is tested before ICursorModeProvider, so a select command that also
        // provides a mode still gets Textbox.
        if (command is SelectCommand)
            return CadCursorMode.Textbox;
        // A provider's own mode wins over any selecting or picking state tested below.
        if (command is ICursorModeProvider provider)
            return provider.CursorMode;
        if (command is IObjectSelectionCommand selection && selection.IsSelectingObjects)
            return CadCursorMode.Checkbox;
        if (command is IWindowPickCommand windowPick && windowPick.IsPickingWindow)
            return CadCursorMode.Radio;
        if (command is IObjectPickCommand objectPick && objectPick.IsPickingObject)
            return CadCursorMode.Textbox;
        return command is PanCommand ? CadCursorMode.Progress : CadCursorMode.List;
    }

    public static bool IsInteractiveMode(CadCursorMode mode) {
        // This relies on the enum's numeric order: values 1 and 2 are not interactive, and
        // reordering the enum changes both predicates.
        var value = (int)mode;
        return value == 0 || value is >= 3 and <= 12;
    }

    public static bool IsIdleMode(CadCursorMode mode) {
        var value = (int)mode;
        return value is >= 0 and <= 2;
    }
}
