namespace GalriNor.App.ViewModels;

// Holds the paths shown when the open project is not inside the managed projects folder. The values are set once
// through the init accessors and never written afterwards.
public sealed class ProjectNotInSyncFolderViewModel:
    ViewModelBase
{
    /// <summary>
    /// Each path defaults to an empty string, so a binding never sees null when an initializer
    /// leaves a property unset.
    /// </summary>
    private readonly string managedProjectsPath = string.Empty;
    private readonly string managedProjectsDisplayPath = string.Empty;
    private readonly string currentProjectPath = string.Empty;

    /// <summary>
    /// An explicit parameterless constructor keeps object-initializer syntax available for the init
    /// accessors.
    /// </summary>
    public ProjectNotInSyncFolderViewModel()
    {
    }

    public string ManagedProjectsPath
    {
        get => managedProjectsPath;
        init => managedProjectsPath = value;
    }

    public string ManagedProjectsDisplayPath
    {
        get => managedProjectsDisplayPath;
        init => managedProjectsDisplayPath = value;
    }

    public string CurrentProjectPath
    {
        get => currentProjectPath;
        init => currentProjectPath = value;
    }
}
