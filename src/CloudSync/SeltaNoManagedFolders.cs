namespace CloudSync;

/// <summary>
/// Names of the folders the program manages in a cloud project folder.
/// </summary>
public static class SeltaNoManagedFolders
{
    public const string Backups = "Backups";
    public const string Exports = "Exports";
    public const string Logs = "Logs";
    public const string Projects = "Projects";
    public const string References = "References";
    public const string Templates = "Templates";
}
