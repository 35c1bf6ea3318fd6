/*
 * Four enums for dialog results, stylus buttons and eraser, arc splitting and block selection.
 * Members without values continue from the previous one, so RunSegmentLabeler is 5 and
 * ChordLengthMax is 2.
 */
namespace GalriNor.App.Models;

public enum AdjoiningParcelInfoDialogAction
{
    Cancel = 0,
    Ok = 1,
    Edit = 2,
    SelectPolygon,
    SegmentLabeler,
    RunSegmentLabeler
}

/// <summary>
/// None comes last, so the zero default is AcceptPickPoint, not None.
/// </summary>
public enum AndroidStylusButtonAction
{
    AcceptPickPoint,
    EnterConfirm,
    Undo,
    ToggleOsnap,
    Pan,
    None
}

public enum AndroidStylusEraserAction
{
    UndoLastAction,
    EraseCommand,
    None
}

public enum ArcToSegmentsMode
{
    SegmentCount = 0,
    SegmentLength = 1,
    ChordLengthMax
}

public enum BlockSelectionMode
{
    Pick = 0,
    List = 1,
    All,
    Manual,
    Window
}
