namespace GalriNor.App.Views;

/// <summary>
/// Titles of the dialogs that the main view hosts as panels.
/// </summary>
internal static class MenuDialogTitles
{
    public const string TinMeshSelector = "TIN mesh selector";
    public const string TinSectionSettings = "TIN section settings";
    public const string UpdateTextHeight = "Update text height";
    public const string UserDefinedPlotScale = "User-defined plot scale";
    public const string EditTitleBlock = "Edit title block";
    public const string TraverseReport = "Traverse report";
    public const string TraverseDataEditor = "Traverse data editor";
}
