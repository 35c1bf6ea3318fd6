namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Texts of the CAD commands that are not in StringTable. The text itself is not in the source: each display entry answers its own name.
/// </summary>
internal static class TraverseEditorText
{
    public const string CommandUndo = nameof(CommandUndo);
    public const string SetAlongBoundaryPromptDrop = nameof(SetAlongBoundaryPromptDrop);
    public const string SetAlongBoundaryPromptStart = nameof(SetAlongBoundaryPromptStart);
    public const string SetAlongBoundaryPromptSelectDirection = nameof(SetAlongBoundaryPromptSelectDirection);
}
