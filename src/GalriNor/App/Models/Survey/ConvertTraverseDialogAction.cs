namespace GalriNor.App.Models.Survey;

public enum ConvertTraverseDialogAction
{
    Import,
    ExportCsv,
    Cancel
}
