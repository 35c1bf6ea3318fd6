namespace GalriNor.App.Models.Survey;

public enum MigrateToSeltaNoDialogAction
{
    Start,
    Cancel,
    Export
}

public enum MigrateToSeltaNoSourceTab
{
    ManualEntry,
    Excel,
    MigrateDrawing,
    MigrateSurvey
}
