/*
 * Lists the outcomes of the narrative technical description dialog.
 */
namespace GalriNor.App.Models.Survey;

public enum NarrativeTechnicalDescriptionDialogAction
{
    Close,
    Export,
    Cancel,
    Ok
}
