/*
 * Backs a cloud sync panel whose bindable properties mirror a CloudSyncPanelState snapshot. The
 * actual operations are supplied through init-only Func properties that default to no-ops. Eight
 * commands run their operation through Run, which then awaits RefreshStateAsync and pushes the
 * result into ApplyPanelState, so every displayed value is re-read after each action.
 * OpenSyncFolder calls its operation without a refresh. Close raises RequestClose. The folder
 * checklist is one collection instance that is refilled on every state application.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class CloudSyncViewModel : ViewModelBase
{
    private string syncRootPath = string.Empty;
    private string syncRootDisplayPath = string.Empty;
    /// <summary>
    /// These defaults are what the panel shows until the first ApplyPanelState call.
    /// </summary>
    private string connectedAccountStatus = "Not connected";
    private string connectedAccountEmail = string.Empty;
    private string folderStructureStatus = "Review detection";
    private string folderStructureWarning = string.Empty;
    private bool isGoogleDriveConnected;
    private bool isFolderValid;
    private bool canCreateMissingFolders;
    private string oauthStatusMessage = string.Empty;
    private string syncActivityStatus = "Idle";
    private int syncedFileCount;
    private int conflictCount;
    private string lastSyncText = "--";
    private readonly ICommand loginCommand;
    private readonly ICommand logoutCommand;
    private readonly ICommand changeSyncFolderCommand;
    private readonly ICommand createMissingFoldersCommand;
    private readonly ICommand cloudProjectsCommand;
    private readonly ICommand pullLatestCommand;
    private readonly ICommand pushSeltaNoFolderCommand;
    private readonly ICommand syncStatusCommand;
    private readonly ICommand openSyncFolderCommand;
    private readonly ICommand closeCommand;
    private Action? requestClose;
    /// <summary>
    /// The collection instance is never replaced. ApplyPanelState clears and refills it, so
    /// bindings keep the same reference.
    /// </summary>
    private readonly ObservableCollection<CloudSyncChecklistItemViewModel> folderChecklist = new();

    public CloudSyncViewModel()
    {
        // Each lambda reads its delegate property at execution time, not at construction. Values
        // assigned in an object initializer, which run after this constructor body, are therefore
        // the ones that get called.
        loginCommand = new AsyncRelayCommand(_ => Run(LoginAsync));
        logoutCommand = new AsyncRelayCommand(_ => Run(LogoutAsync));
        changeSyncFolderCommand = new AsyncRelayCommand(_ => Run(ChangeSyncFolderAsync));
        // Can-execute reads CanCreateMissingFolders, and that property's setter raises the
        // command's CanExecuteChanged when the value changes.
        createMissingFoldersCommand = new AsyncRelayCommand(_ => Run(CreateMissingFoldersAsync), _ => CanCreateMissingFolders);
        cloudProjectsCommand = new AsyncRelayCommand(_ => Run(CloudProjectsAsync));
        pullLatestCommand = new AsyncRelayCommand(_ => Run(PullLatestAsync));
        pushSeltaNoFolderCommand = new AsyncRelayCommand(_ => Run(PushSeltaNoFolderAsync));
        syncStatusCommand = new AsyncRelayCommand(_ => Run(SyncStatusAsync));
        // Not routed through Run, so opening the folder does not trigger a state refresh.
        openSyncFolderCommand = new AsyncRelayCommand(_ => OpenSyncFolderAsync());
        // Close is synchronous and does nothing when no handler is subscribed.
        closeCommand = new RelayCommand(_ => requestClose?.Invoke());
    }

    public string IntroText => "Use SeltaNo Cloud to keep SeltaNo project files in one Google Drive sync folder and to update the app in the background.";

    public ObservableCollection<CloudSyncChecklistItemViewModel> FolderChecklist => folderChecklist;

    public string SyncRootPath
    {
        get => syncRootPath;
        set => SetProperty(ref syncRootPath, value ?? string.Empty);
    }

    public string SyncRootDisplayPath
    {
        get => syncRootDisplayPath;
        set => SetProperty(ref syncRootDisplayPath, value ?? string.Empty);
    }

    public string FolderStructureStatus
    {
        get => folderStructureStatus;
        set => SetProperty(ref folderStructureStatus, value ?? string.Empty);
    }

    public string FolderStructureWarning
    {
        get => folderStructureWarning;
        set => SetProperty(ref folderStructureWarning, value ?? string.Empty);
    }

    /// <summary>
    /// Computed on read with no backing field. Setting FolderStructureWarning alone raises no
    /// notice for this flag; only ApplyPanelState raises one explicitly.
    /// </summary>
    public bool HasFolderStructureWarning => !string.IsNullOrWhiteSpace(FolderStructureWarning);

    public bool IsFolderValid
    {
        get => isFolderValid;
        set => SetProperty(ref isFolderValid, value);
    }

    public bool CanCreateMissingFolders
    {
        get => canCreateMissingFolders;
        set
        {
            // CanExecuteChanged is raised only on an actual change, so the create-folders command
            // re-evaluates its enabled state exactly when the flag flips.
            if (SetProperty(ref canCreateMissingFolders, value))
            {
                (createMissingFoldersCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public string SyncActivityStatus
    {
        get => syncActivityStatus;
        set => SetProperty(ref syncActivityStatus, value ?? string.Empty);
    }

    public int SyncedFileCount
    {
        get => syncedFileCount;
        set => SetProperty(ref syncedFileCount, value);
    }

    public int ConflictCount
    {
        get => conflictCount;
        set => SetProperty(ref conflictCount, value);
    }

    public string LastSyncText
    {
        get => lastSyncText;
        set => SetProperty(ref lastSyncText, value ?? string.Empty);
    }

    public string ConnectedAccountStatus
    {
        get => connectedAccountStatus;
        set => SetProperty(ref connectedAccountStatus, value ?? string.Empty);
    }

    public string ConnectedAccountEmail
    {
        get => connectedAccountEmail;
        set => SetProperty(ref connectedAccountEmail, value ?? string.Empty);
    }

    public string OAuthStatusMessage
    {
        get => oauthStatusMessage;
        set => SetProperty(ref oauthStatusMessage, value ?? string.Empty);
    }

    public bool IsGoogleDriveConnected
    {
        get => isGoogleDriveConnected;
        set => SetProperty(ref isGoogleDriveConnected, value);
    }

    public ICommand LoginCommand => loginCommand;

    public ICommand LogoutCommand => logoutCommand;

    public ICommand ChangeSyncFolderCommand => changeSyncFolderCommand;

    public ICommand CreateMissingFoldersCommand => createMissingFoldersCommand;

    public ICommand CloudProjectsCommand => cloudProjectsCommand;

    public ICommand PullLatestCommand => pullLatestCommand;

    public ICommand PushSeltaNoFolderCommand => pushSeltaNoFolderCommand;

    public ICommand SyncStatusCommand => syncStatusCommand;

    public ICommand OpenSyncFolderCommand => openSyncFolderCommand;

    public ICommand CloseCommand => closeCommand;

    /// <summary>
    /// Each operation defaults to an already completed task, so a command left unset still goes
    /// through Run and refreshes the panel.
    /// </summary>
    public Func<Task> LoginAsync { get; init; } = static () => Task.CompletedTask;

    public Func<Task> LogoutAsync { get; init; } = static () => Task.CompletedTask;

    public Func<Task> ChangeSyncFolderAsync { get; init; } = static () => Task.CompletedTask;

    public Func<Task> CreateMissingFoldersAsync { get; init; } = static () => Task.CompletedTask;

    public Func<Task> CloudProjectsAsync { get; init; } = static () => Task.CompletedTask;

    public Func<Task> PullLatestAsync { get; init; } = static () => Task.CompletedTask;

    public Func<Task> PushSeltaNoFolderAsync { get; init; } = static () => Task.CompletedTask;

    public Func<Task> SyncStatusAsync { get; init; } = static () => Task.CompletedTask;

    public Func<Task> OpenSyncFolderAsync { get; init; } = static () => Task.CompletedTask;

    /// <summary>
    /// By default this yields CloudSyncPanelState.Empty, which Run then applies to every property.
    /// </summary>
    public Func<Task<CloudSyncPanelState>> RefreshStateAsync { get; init; } = static () => Task.FromResult(CloudSyncPanelState.Empty);

    public event Action? RequestClose
    {
        add => requestClose += value;
        remove => requestClose -= value;
    }

    /// <summary>
    /// Applies a snapshot of the current CloudSync state to the panel.
    /// </summary>
    public void ApplyPanelState(CloudSyncPanelState state)
    {
        SyncRootPath = state.SyncRootPath;
        SyncRootDisplayPath = state.SyncRootDisplayPath;
        // The status text and IsGoogleDriveConnected are both derived from the one
        // AccountConnected flag, so they cannot disagree.
        ConnectedAccountStatus = state.AccountConnected ? "Connected" : "Not connected";
        ConnectedAccountEmail = state.AccountEmail;
        IsGoogleDriveConnected = state.AccountConnected;
        OAuthStatusMessage = state.OAuthStatusMessage;
        FolderStructureStatus = state.FolderStructureStatus;
        FolderStructureWarning = state.FolderStructureWarning;
        // Raised even when the value is unchanged. HasFolderStructureWarning is computed from
        // FolderStructureWarning, and this notice lets bindings to the derived flag re-read it.
        OnPropertyChanged(nameof(HasFolderStructureWarning));
        IsFolderValid = state.IsFolderValid;
        // Assigned through the property setter rather than the field, so the create-folders
        // command's enabled state is re-evaluated.
        CanCreateMissingFolders = state.CanCreateMissingFolders;
        SyncActivityStatus = state.SyncActivityStatus;
        SyncedFileCount = state.SyncedFileCount;
        ConflictCount = state.ConflictCount;
        LastSyncText = state.LastSyncText;

        // The checklist is rebuilt from the snapshot's items, which are added as the same
        // instances. An empty snapshot list leaves the checklist empty.
        folderChecklist.Clear();
        foreach (CloudSyncChecklistItemViewModel item in state.FolderChecklist)
        {
            folderChecklist.Add(item);
        }
    }

    /// <summary>
    /// The action runs first so the refreshed state reflects its effects. If the action or the
    /// refresh throws, the exception propagates from the await and the panel keeps its previous
    /// values.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        await action();
        CloudSyncPanelState state = await RefreshStateAsync();
        ApplyPanelState(state);
    }
}
