/*
 * Declares the dialog actions and source tabs for migrating to SeltaNo. Start and ManualEntry are
 * the defaults.
 */
namespace GalriNor.App.Models.Survey;

public enum MigrateToSeltaNoDialogAction
{
    Start,
    Cancel,
    Export,
    AddFiles,
    ApplyPresets,
    DoMigration,
    No,
    ShowTextScalePanel,
    Yes
}

public enum MigrateToSeltaNoSourceTab
{
    ManualEntry,
    Excel,
    MigrateDrawing,
    MigrateSurvey,
    ConvertTraverse,
    OldData
}
