namespace GalriNor.App.CAD.Commands;

/// <summary>
/// Command-line texts of the drawing commands started from the main window. The text itself is not in the source: each display entry answers its own name.
/// </summary>
internal static class MainWindow
{
    /// <summary>
    /// Values come from nameof, so renaming a member also renames its text.
    /// </summary>
    public const string CutCommandName = nameof(CutCommandName);
    public const string LogPromptCut = nameof(LogPromptCut);
    public const string LogCutNothingCaptured = nameof(LogCutNothingCaptured);
    public const string SelectCutEntityToDelete = nameof(SelectCutEntityToDelete);
    public const string DaylightingReferencePolylinePickCommandName = nameof(DaylightingReferencePolylinePickCommandName);
    public const string LogPromptDaylightingReferencePolyline = nameof(LogPromptDaylightingReferencePolyline);
    public const string LogDaylightingReferencePolylineCancelled = nameof(LogDaylightingReferencePolylineCancelled);
    public const string LogNoPolylineIdentifiedAtSelectedPoint = nameof(LogNoPolylineIdentifiedAtSelectedPoint);
    public const string LogPromptSelectSourcePolyline = nameof(LogPromptSelectSourcePolyline);
    public const string LogDaylightingReferencePolylineSelected = nameof(LogDaylightingReferencePolylineSelected);
    public const string CreateTdTableCommandName = nameof(CreateTdTableCommandName);
    public const string LogPromptCreateTdTable = nameof(LogPromptCreateTdTable);
    public const string LogPromptTdTableLocation = nameof(LogPromptTdTableLocation);
    public const string OptionTableOptions = nameof(OptionTableOptions);
    public const string OptionOptions = nameof(OptionOptions);

    /// <summary>
    /// It is reached as MainWindow.Unitary.LinkMSettingName, yet nameof keeps only the last name,
    /// so its value is just "LinkMSettingName".
    /// </summary>
    public static class Unitary
    {
        public const string LinkMSettingName = nameof(LinkMSettingName);
    }
    public const string LogConformanceTrimmingEnabled = nameof(LogConformanceTrimmingEnabled);
    public const string LogConformanceTrimmingDisabled = nameof(LogConformanceTrimmingDisabled);
    /// <summary>
    /// These four entries are string.Format templates: the name, a space, then "{0}".
    /// LogTableCreated with "A-1" gives "LogTableCreated A-1". Shown without formatting, "{0}"
    /// appears as is, and formatting with no argument throws FormatException.
    /// </summary>
    public const string LogTableUpdated = nameof(LogTableUpdated) + " {0}";
    public const string LogTableCreated = nameof(LogTableCreated) + " {0}";
    public const string LogTableColumnsCorrected = nameof(LogTableColumnsCorrected) + " {0}";
    public const string LogTableTextCreated = nameof(LogTableTextCreated) + " {0}";
    public const string LogTdTableCancelled = nameof(LogTdTableCancelled);
    public const string TableUpdatedSettingDialogTitle = nameof(TableUpdatedSettingDialogTitle);
    public const string ExportDxfPromptMessage = nameof(ExportDxfPromptMessage);
    public const string LogTableUpdatedExportDxfFailed = nameof(LogTableUpdatedExportDxfFailed);
    public const string LogTdTableOptionsAlreadyOpen = nameof(LogTdTableOptionsAlreadyOpen);
    public const string LogTdTableOptionsOpened = nameof(LogTdTableOptionsOpened);
    public const string LogTdTableOptionsOpenFailed = nameof(LogTdTableOptionsOpenFailed);
    public const string CreateSetoutPointsCommandName = nameof(CreateSetoutPointsCommandName);
    public const string LogPromptSetoutPointsName = nameof(LogPromptSetoutPointsName);
    public const string LogPromptFirstSetoutPoint = nameof(LogPromptFirstSetoutPoint);
    public const string LogPromptSetoutStartNumber = nameof(LogPromptSetoutStartNumber);
    public const string LogInvalidSetoutStartNumber = nameof(LogInvalidSetoutStartNumber);
    public const string LogPromptContinueWithTdTable = nameof(LogPromptContinueWithTdTable);
    public const string LogSetoutPointsCancelled = nameof(LogSetoutPointsCancelled);
    public const string LogSetoutPointsCreated = nameof(LogSetoutPointsCreated);
    public const string CreateSurveyPointCommandName = nameof(CreateSurveyPointCommandName);
    public const string LogPromptCreateSurveyPoint = nameof(LogPromptCreateSurveyPoint);
    public const string LogCreateSurveyPointCancelled = nameof(LogCreateSurveyPointCancelled);
    public const string LogCreateSurveyPointPickedPoint = nameof(LogCreateSurveyPointPickedPoint);
    public const string DeleteDuplicatesCommandName = nameof(DeleteDuplicatesCommandName);
    public const string LogDeleteDuplicatesStarted = nameof(LogDeleteDuplicatesStarted);
    public const string LogDeleteDuplicatesNone = nameof(LogDeleteDuplicatesNone);
}
