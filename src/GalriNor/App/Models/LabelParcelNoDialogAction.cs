/*
 * Lists the actions the LabelParcelNo dialog can report back.
 */
namespace GalriNor.App.Models;

public enum LabelParcelNoDialogAction
{
    Select,
    Cancel,
    Migrate,
    Approve,
    GetText,
    ApproveWithSurveyNumber,
    AlignText
}
