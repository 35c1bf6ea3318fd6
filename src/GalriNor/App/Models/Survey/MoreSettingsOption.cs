/*
 * Lists the extra settings pages for title blocks, certifications and sketch plans.
 */
namespace GalriNor.App.Models.Survey;

public enum MoreSettingsOption
{
    StandardTitleBlocks,
    FieldNotesCover,
    SketchPlanCertification,
    ConformityCertification,
    AuthorityToPrint,
    CustomSketchPlan
}
