/*
 * Holds the setting-out report dialog's choices as one record compared by value.
 */
namespace GalriNor.App.Models.Survey
{
    public sealed record SettingOutReportDialogResult(
        SettingOutReportSelectionMode SelectionMode,
        string OutputFilePath,
        string FieldNotesFilePath,
        bool OpenFolderAfterExport);
}
