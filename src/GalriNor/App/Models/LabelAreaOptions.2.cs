namespace GalriNor.App.Models;

public enum LabelAreaMode
{
    Simple,
    Detailed,
    DetailedActual,
    CoveredByAreas
}

public enum LabelAreaDialogAction
{
    Select,
    Cancel,
    Migrate,
    Back
}
