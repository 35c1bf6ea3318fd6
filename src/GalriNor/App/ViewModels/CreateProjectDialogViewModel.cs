/*
 * Backs a dialog that collects a parent directory, a project folder name and a .scpx file name,
 * then validates them into a CreateProjectResult. The constructor seeds a unique folder name under
 * the storage service's root and sets the file name from it. Two fields keep the file name tied to
 * the folder name: _fileNameLinkedToFolder is set from the userChanged flag, and
 * _lastFolderLinkedFileName records the last file name derived from the folder.
 * TrySetProjectFromPath and TrySetParentDirectory take results from a browse step that the view
 * triggers through BrowseRequested. TryCreateProject runs last and gives the final result.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Input;
using GalriNor.App.Helpers;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;

namespace GalriNor.App.ViewModels;

public sealed class CreateProjectDialogViewModel : ViewModelBase
{
    private readonly IProjectStorageService _projectStorageService;
    private string _parentDirectory;
    private string _projectFolderName;
    private string _fileName;
    private bool _fileNameLinkedToFolder;
    private string _validationMessage = string.Empty;
    private string _lastFolderLinkedFileName;
    private Action _browseRequested;
    private readonly ICommand _browseCommand;

    public CreateProjectDialogViewModel(string currentProjectPath)
        : this(currentProjectPath, new WindowsProjectStorageService())
    {
    }

    public CreateProjectDialogViewModel(string currentProjectPath, IProjectStorageService projectStorageService)
    {
        // The storage service supplies the root directory, unique-name resolution, display paths
        // and folder persistence used throughout the dialog.
        _projectStorageService = projectStorageService;

        // An empty or whitespace current path falls back to the default project name. The chosen
        // name is then made unique inside the storage root, and that unique name also becomes the
        // initial file name.
        var currentProjectFileName = Path.GetFileNameWithoutExtension(currentProjectPath);
        _parentDirectory = projectStorageService.GetStorageRoot();
        var initialFileName = string.IsNullOrWhiteSpace(currentProjectFileName)
            ? Strings.DefaultProjectName
            : currentProjectFileName;
        _projectFolderName = projectStorageService.ResolveUniqueProjectName(_parentDirectory, initialFileName);
        _fileName = string.IsNullOrWhiteSpace(currentProjectPath)
            ? EnsureScpxExtension(_projectFolderName)
            : EnsureScpxExtension(_projectFolderName);
        // Recording this starting value lets TryCreateProject tell a file name that still follows
        // the folder from one the user typed.
        _lastFolderLinkedFileName = _fileName;

        // The location error shows before any edit only when there is no storage root and public
        // storage is in use.
        if (string.IsNullOrWhiteSpace(_parentDirectory) && projectStorageService.IsAndroidPublicStorage)
        {
            _validationMessage = Strings.ProjectLocationRequired;
        }

        _browseCommand = new RelayCommand(Browse);
    }

    public event Action BrowseRequested
    {
        add => _browseRequested += value;
        remove => _browseRequested -= value;
    }

    public ICommand BrowseCommand => _browseCommand;

    public string ParentDirectory
    {
        get => _parentDirectory;
        set
        {
            // ParentDirectoryDisplay is computed from ParentDirectory, so it must be re-announced
            // whenever the directory really changes.
            if (SetProperty(ref _parentDirectory, value, nameof(ParentDirectory)))
            {
                base.OnPropertyChanged(nameof(ParentDirectoryDisplay));
            }
        }
    }

    public string ParentDirectoryDisplay => _projectStorageService.GetProjectPath(ParentDirectory);

    public string ProjectFolderName
    {
        get => _projectFolderName;
        set
        {
            var previousFolderName = _projectFolderName;
            // The old folder name must be read before SetProperty replaces it. The file name
            // follows the new folder when its flag is false or it still equals the old folder plus
            // .scpx. Example: old folder "Site", file "Site.scpx", new folder "Yard" gives file
            // "Yard.scpx".
            var fileNameMatchesPreviousFolder = !_fileNameLinkedToFolder || AreSameScpxName(_fileName, previousFolderName);
            if (SetProperty(ref _projectFolderName, value, nameof(ProjectFolderName)) && fileNameMatchesPreviousFolder)
            {
                SetFileNameWithoutDirtyRecalculation(EnsureScpxExtension(value));
            }
        }
    }

    public string FileName
    {
        get => _fileName;
        // The flag becomes true only when the typed value differs from the folder name plus .scpx.
        // Typing exactly "<folder>.scpx" therefore keeps the file tied to the folder.
        set => ApplyFileName(value, userChanged: !AreSameScpxName(value, ProjectFolderName));
    }

    public string ValidationMessage
    {
        get => _validationMessage;
        private set => SetProperty(ref _validationMessage, value, nameof(ValidationMessage));
    }

    public bool TryCreateProject(out CreateProjectResult result)
    {
        result = null;

        var parentDirectory = ParentDirectory.Trim();
        var folderName = ProjectFolderName.Trim();
        // Before validating, a file name that still follows the folder is rebuilt from the trimmed
        // folder name, so edits to the folder are picked up even if the sync in the setter was
        // skipped.
        if (!_fileNameLinkedToFolder || string.Equals(FileName.Trim(), _lastFolderLinkedFileName, StringComparison.OrdinalIgnoreCase))
        {
            SetFileNameWithoutDirtyRecalculation(EnsureScpxExtension(folderName));
        }

        var fileName = FileName.Trim();

        // The checks run in a fixed order and stop at the first failure. Each failure sets its own
        // message and leaves result null.
        if (string.IsNullOrWhiteSpace(parentDirectory))
        {
            ValidationMessage = Strings.ProjectLocationRequired;
            return false;
        }

        if (!Directory.Exists(parentDirectory))
        {
            ValidationMessage = Strings.ProjectLocationNotFound;
            return false;
        }

        if (string.IsNullOrWhiteSpace(folderName))
        {
            ValidationMessage = Strings.ProjectFolderNameRequired;
            return false;
        }

        // A file name that is still an auto-numbered default (the default name followed only by
        // digits) gives way to a real folder name. A folder that is itself an indexed default
        // leaves the file name as it is.
        if (IsDefaultIndexedFileName(Path.GetFileNameWithoutExtension(fileName)) && !IsDefaultIndexedFileName(folderName))
        {
            SetFileNameWithoutDirtyRecalculation(EnsureScpxExtension(folderName));
            fileName = FileName.Trim();
        }

        // Separators get their own message before the broader invalid-character check, so the user
        // sees that the folder name cannot contain a path.
        if (folderName.Contains('/') || folderName.Contains('\\'))
        {
            ValidationMessage = Strings.ProjectFolderNameInvalid;
            return false;
        }

        if (folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            ValidationMessage = Strings.ProjectFolderNameInvalidFileName;
            return false;
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            ValidationMessage = Strings.ProjectFileNameRequired;
            return false;
        }

        var normalizedFileName = EnsureScpxExtension(fileName);
        // Path.GetFileName strips any directory part. If the name changes, the file name contained
        // a path and is rejected.
        if (Path.GetFileName(normalizedFileName) != normalizedFileName ||
            normalizedFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            ValidationMessage = Strings.ProjectFileNameInvalid;
            return false;
        }

        // This catches a bare ".scpx", which has an extension but no name in front of it.
        if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(normalizedFileName)))
        {
            ValidationMessage = Strings.ProjectFileNameRequired;
            return false;
        }

        // On success the file name is stored with userChanged false and becomes the last linked
        // name, so later folder edits will carry it along again.
        ApplyFileName(normalizedFileName, userChanged: false);
        _lastFolderLinkedFileName = normalizedFileName;
        ValidationMessage = string.Empty;
        result = new CreateProjectResult(parentDirectory, folderName, normalizedFileName);
        return true;
    }

    /// <summary>
    /// Sets ValidationMessage; it raises no property-change notification of its own.
    /// </summary>
    public void SetValidationMessage(string message)
    {
        ValidationMessage = message;
    }

    /// <summary>
    /// The path must be an existing directory, which is taken as the project folder itself. Its
    /// parent becomes ParentDirectory and its name becomes both the folder name and the base of the
    /// file name.
    /// </summary>
    public bool TrySetProjectFromPath(string filePath, string accessToken = null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var filePathValue = filePath.Trim();
        if (!Directory.Exists(filePathValue))
        {
            ValidationMessage = Strings.ProjectFileNotFound;
            return false;
        }

        DirectoryInfo fileInfo;
        try
        {
            fileInfo = new DirectoryInfo(filePathValue);
        }
        catch (Exception exception) when (exception is ArgumentException ||
                                          exception is NotSupportedException ||
                                          exception is PathTooLongException)
        {
            ValidationMessage = Strings.ProjectFileLocationInvalid;
            return false;
        }

        // A root directory has no parent, so it cannot serve as a project folder and is rejected.
        if (fileInfo.Parent == null || string.IsNullOrWhiteSpace(fileInfo.Name))
        {
            ValidationMessage = Strings.ProjectFileLocationInvalid;
            return false;
        }

        var normalizedFileName = EnsureScpxExtension(fileInfo.Name);
        ParentDirectory = fileInfo.Parent.FullName;
        // The new parent is passed to the storage service with the access token before the folder
        // name is set.
        _projectStorageService.SaveProjectFolder(ParentDirectory, true, accessToken);
        // The folder setter may already sync the file name. The explicit call after it sets the
        // name in every case and marks it as folder-derived.
        ProjectFolderName = fileInfo.Name;
        SetFileNameWithoutDirtyRecalculation(normalizedFileName);
        // An existing .scpx in the chosen folder only produces a warning message; the method still
        // returns true.
        ValidationMessage = File.Exists(Path.Combine(fileInfo.FullName, normalizedFileName))
            ? Strings.ProjectFileAlreadyExists
            : string.Empty;
        return true;
    }

    public bool TrySetParentDirectory(string folderPath, string accessToken = null)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return false;
        }

        var folderPathValue = folderPath.Trim();
        // A blank path returns false without changing ValidationMessage. A path that does not
        // exist reports the location as not found.
        if (!Directory.Exists(folderPathValue))
        {
            ValidationMessage = Strings.ProjectLocationNotFound;
            return false;
        }

        ParentDirectory = folderPathValue;
        _projectStorageService.SaveProjectFolder(ParentDirectory, true, accessToken);
        ValidationMessage = string.Empty;
        base.OnPropertyChanged(nameof(ParentDirectoryDisplay));
        return true;
    }

    /// <summary>
    /// Adds .scpx unless it is already the extension, compared without regard to case. Examples:
    /// "plan" gives "plan.scpx", "plan.SCPX" stays the same, "plan.txt" gives "plan.txt.scpx".
    /// Blank input gives an empty string.
    /// </summary>
    private static string EnsureScpxExtension(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return Path.GetExtension(value).Equals(".scpx", StringComparison.OrdinalIgnoreCase)
            ? value
            : value + ".scpx";
    }

    /// <summary>
    /// Only otherValue gets the extension added, so value must already carry it. Example: "site
    /// a.scpx" against folder "Site A" is true, but "Site A" against "Site A" is false. Blank input
    /// on either side is false.
    /// </summary>
    private static bool AreSameScpxName(string value, string otherValue)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(otherValue))
        {
            return false;
        }

        return string.Equals(
            EnsureScpxExtension(otherValue.Trim()),
            value.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDefaultIndexedFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmedValue = value.Trim();
        // The length check matters because All returns true for an empty suffix. Without it, the
        // bare default name would count as indexed.
        return trimmedValue.StartsWith(Strings.DefaultProjectName, StringComparison.OrdinalIgnoreCase) &&
               trimmedValue.Length > Strings.DefaultProjectName.Length &&
               trimmedValue.Substring(Strings.DefaultProjectName.Length).All(char.IsDigit);
    }

    private void ApplyFileName(string value, bool userChanged = true)
    {
        // The flag changes only when the value really changes. Re-setting an equal name keeps the
        // earlier user-changed state.
        if (SetProperty(ref _fileName, value, nameof(FileName)))
        {
            _fileNameLinkedToFolder = userChanged;
        }
    }

    /// <summary>
    /// Updates the last linked name even when the file name is unchanged, then stores the value as
    /// not user-changed.
    /// </summary>
    private void SetFileNameWithoutDirtyRecalculation(string value)
    {
        _lastFolderLinkedFileName = value;
        ApplyFileName(value, userChanged: false);
    }

    /// <summary>
    /// The command only raises BrowseRequested and passes no data. Subscribers report the chosen
    /// location back through TrySetProjectFromPath or TrySetParentDirectory.
    /// </summary>
    private void Browse(object parameter)
    {
        _browseRequested?.Invoke();
    }
}
