namespace GalriNor.App.Models.Survey;

/// <summary>
/// Bundles the traverse dialog's chosen action with the snapshot of its fields at close.
/// </summary>
public sealed record TraverseEditorDialogResult(
    TraverseEditorDialogAction Action,
    TraverseEditorDialogSnapshot Snapshot);
