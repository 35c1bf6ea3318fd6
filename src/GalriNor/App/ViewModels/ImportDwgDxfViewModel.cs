/*
 * Immutable records carrying a chosen file path with its mode, and picked-file details.
 */
namespace GalriNor.App.ViewModels;

public sealed record ImportDwgDxfDialogResult(string FilePath, ImportDwgDxfDialogMode Mode);

public sealed record ImportDwgDxfPickedFile(string LocalPath, string OriginalDisplayName, string SourceUri);
