namespace CloudSyncDialogs;

using System.Threading.Tasks;
using GalriNor.App.ViewModels;

/// <summary>
/// Extends Alignment.IDialogService with two async dialogs, one running a CloudSyncViewModel and
/// one returning a ProjectNotInSyncFolderDialogResult.
/// </summary>
public interface ISyncDialogHandler : Alignment.IDialogService
{
    Task HandleCloudSyncAsync(CloudSyncViewModel viewModel);
    Task<ProjectNotInSyncFolderDialogResult> ShowProjectNotInSyncDialogAsync(ProjectNotInSyncFolderViewModel viewModel);
}
