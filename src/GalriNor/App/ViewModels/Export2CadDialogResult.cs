/*
 * Carries the chosen CAD export action, output path and open-folder choice.
 */
namespace GalriNor.App.ViewModels;

public sealed record Export2CadDialogResult(Export2CadDialogAction Action, string OutputFilePath, bool OpenFolderAfterExport);
