namespace GalriNor.App.ViewModels;

/// <summary>
/// Status texts of the setting-out report dialog. Each holds its own name, since the text itself
/// is not in the source.
/// </summary>
internal static class SettingOutReportDialogResources
{
    public const string ReportOutputUpdatedMessage = nameof(ReportOutputUpdatedMessage);
    public const string FieldNotesUpdatedMessage = nameof(FieldNotesUpdatedMessage);
}
