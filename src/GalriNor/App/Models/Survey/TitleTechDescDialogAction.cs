namespace GalriNor.App.Models.Survey;

public enum TitleTechDescDialogAction
{
    Close,
    Generate,
    ConvertCoordinates,
    Export
}
