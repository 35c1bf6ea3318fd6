/*
 * Immutable result of the Save As dialog: the chosen file path and file type kind.
 */
namespace GalriNor.App.ViewModels
{
    public sealed record SaveAsDialogResult(string FilePath, SaveAsFileTypeKind FileType);
}
