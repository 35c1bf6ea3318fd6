namespace GalriNor.App.ViewModels;

/// <summary>
/// Texts of the migrate and field notes cover dialogs. Each text holds its own name, since the text
/// itself is not in the source; the separators join a file name and an error message.
/// </summary>
internal static class Lolo
{
    public const string FieldNotesCoverAddCompleted = nameof(FieldNotesCoverAddCompleted);
    public const string FieldNotesCoverAddFailed = nameof(FieldNotesCoverAddFailed);
    public const string FieldNotesCoverAddFailedSeparator = ": ";
    public const string FieldNotesCoverAddMissingInput = nameof(FieldNotesCoverAddMissingInput);
    public const string FieldNotesCoverDrawingMissingInfix = nameof(FieldNotesCoverDrawingMissingInfix);
    public const string FieldNotesCoverErrorLogInfix = nameof(FieldNotesCoverErrorLogInfix);
    public const string FieldNotesCoverErrorLogSeparator = ": ";
    public const string FieldNotesCoverExpectedPathInfix = nameof(FieldNotesCoverExpectedPathInfix);
    public const string FieldNotesCoverFileNotFoundPrefix = nameof(FieldNotesCoverFileNotFoundPrefix);
    public const string FieldNotesCoverLoadErrorPrefix = nameof(FieldNotesCoverLoadErrorPrefix);
    public const string FieldNotesCoverTitle = nameof(FieldNotesCoverTitle);
    public const string TabStatusMigrateDrawing = nameof(TabStatusMigrateDrawing);
    public const string TabStatusMigrateSurvey = nameof(TabStatusMigrateSurvey);
}
