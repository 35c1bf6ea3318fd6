namespace TiePoints;

/// <summary>
/// Folder names under the app data folder where input files and their source files are kept.
/// </summary>
internal static class InputFileHelper
{
    public const string InputsFolderName = "Inputs";
    public const string SourceFilesFolderName = "SourceFiles";
}
