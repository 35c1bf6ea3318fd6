/*
 * Carries the chosen report selection mode, the output file path, and whether to open its folder.
 */
namespace GalriNor.App.Models.Survey;

public sealed record TraverseReportDialogResult(
    TraverseReportSelectionMode SelectionMode,
    string OutputFilePath,
    bool OpenFolderAfterExport);
