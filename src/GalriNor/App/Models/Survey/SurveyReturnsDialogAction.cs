/*
 * Lists the actions the survey returns dialog can report. Save is the default.
 */
namespace GalriNor.App.Models.Survey;

public enum SurveyReturnsDialogAction
{
    Save,
    SaveAs,
    Close,
    Migrate,
    Cancel,
    CreateReport
}
