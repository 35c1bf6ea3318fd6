namespace GalriNor.App.ViewModels;

/// <summary>
/// Support-folder paths of the notes libraries that map title block and field notes cover names
/// to drawing files. A library that is not there leaves the built-in names in use.
/// </summary>
internal static class SeltaNoFileLocations
{
    public const string NotesLibraryRelativePath = "NotesLibrary.json";
    public const string JtSurveyNotesLibraryRelativePath = "JtSurveyNotesLibrary.json";
}
