namespace GalriNor.App.Views;

/// <summary>
/// Titles of the dialogs that the main view hosts as panels.
/// </summary>
internal static class MenuDialogTitles
{
    public const string TinMeshSelector = nameof(TinMeshSelector);
    public const string TinSectionSettings = nameof(TinSectionSettings);
    public const string UpdateTextHeight = nameof(UpdateTextHeight);
    public const string UserDefinedPlotScale = nameof(UserDefinedPlotScale);
    public const string EditTitleBlock = nameof(EditTitleBlock);
    public const string TraverseReport = nameof(TraverseReport);
    public const string TraverseDataEditor = nameof(TraverseDataEditor);
}
