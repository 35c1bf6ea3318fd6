/*
 * Holds the outcome of Android file-system setup: five path strings fixed at construction,
 * existence and writability flags for three roots, two support-file preparation results and
 * message strings. The path properties are init-only, while the flags, nested results and messages
 * have public setters and can change after construction.
 */
namespace GalriNor.App.Services;

public sealed class AndroidFileSystemInitializationResult
{
    /// <summary>
    /// Backing fields start empty, so a path that was never set reads as an empty string rather
    /// than null.
    /// </summary>
    private readonly string _packageName = string.Empty;

    private readonly string _seltaNoRoot = string.Empty;

    private readonly string _supportFilesRoot = string.Empty;

    private readonly string _defaultProjectsRoot = string.Empty;

    private readonly string _oldSupportFilesRoot = string.Empty;

    /// <summary>
    /// Each instance gets its own fresh preparation result, so LegacyMigration can be read without
    /// a null check unless the setter replaces it with null.
    /// </summary>
    private SupportFilesPreparationResult _legacyMigration = new();

    private SupportFilesPreparationResult _bundledCopy = new();

    private string _activeSupportFilesPathWarning = string.Empty;

    private string _message = string.Empty;

    private string _errorMessage = string.Empty;

    public string PackageName
    {
        get => _packageName;
        // Init-only: paths can be given only in an object initializer, unlike the status
        // properties below.
        init => _packageName = value;
    }

    public string SeltaNoRoot
    {
        get => _seltaNoRoot;
        init => _seltaNoRoot = value;
    }

    public string SupportFilesRoot
    {
        get => _supportFilesRoot;
        init => _supportFilesRoot = value;
    }

    public string DefaultProjectsRoot
    {
        get => _defaultProjectsRoot;
        init => _defaultProjectsRoot = value;
    }

    public string OldSupportFilesRoot
    {
        get => _oldSupportFilesRoot;
        init => _oldSupportFilesRoot = value;
    }

    /// <summary>
    /// These flags default to false, so a check that never ran reads the same as a folder that is
    /// missing or not writable.
    /// </summary>
    public bool CreatedRequiredFolders { get; set; }

    public bool SeltaNoRootExists { get; set; }

    public bool SupportFilesRootExists { get; set; }

    public bool DefaultProjectsRootExists { get; set; }

    public bool SeltaNoRootWritable { get; set; }

    public bool SupportFilesRootWritable { get; set; }

    public bool DefaultProjectsRootWritable { get; set; }

    public bool OldSupportFilesFound { get; set; }

    public SupportFilesPreparationResult LegacyMigration
    {
        get => _legacyMigration;
        set => _legacyMigration = value;
    }

    public SupportFilesPreparationResult BundledCopy
    {
        get => _bundledCopy;
        set => _bundledCopy = value;
    }

    public bool ActiveSupportFilesPathUsesGalriNor { get; set; }

    public string ActiveSupportFilesPathWarning
    {
        get => _activeSupportFilesPathWarning;
        set => _activeSupportFilesPathWarning = value;
    }

    public string Message
    {
        get => _message;
        set => _message = value;
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => _errorMessage = value;
    }
}
