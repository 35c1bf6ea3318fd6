/*
 * Runs the LDC reconstruction dialog loop, opens and uploads cloud projects, builds the cloud sync
 * panel and its view model, creates missing cloud folders, and applies the chosen location
 * provider. ReconstructLdcAsync shows the dialog, writes a sidecar for the chosen action, runs
 * that action and then shows the dialog again. It stops when the dialog returns null, on Close or
 * BatchMode, or on an action no case handles. The cloud methods share cloudProjectService and
 * GetCloudSyncRoot. GetCloudSyncPanelStateAsync merges folder status and connection into one panel
 * state, which CreateCloudSyncViewModelAsync applies and also passes back to the view model as its
 * refresh delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CloudSync2;
using Collections;
using Localization;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Cloud;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Each action case awaits its handler and then calls this method again with the same dialog,
    /// so the dialog reopens after every action. Each reopening adds another awaited call on top of
    /// the ones still pending.
    /// </summary>
    private async Task ReconstructLdcAsync(LdcReconstructionDialogViewModel dialog)
    {
        // The document is read before the dialog opens, so the sidecar and every handler in this
        // round work on the document that was active when the round began.
        CadOpenDocument document = documentService.ActiveDocument;
        LdcReconstructionDialogResult ldcReconstructionDialogResult = await ShowLdcReconstructionDialogAsync(dialog);
        // A null result means the dialog was dismissed. The sidecar is still written, from a
        // request rebuilt out of the dialog's current inputs and with a fixed action label, so
        // that input is recorded too.
        if (ldcReconstructionDialogResult == null)
        {
            WriteLdcReconstructionSidecar(document, dialog.BuildRequest(), StringTable.cfP());
            CommandLineService.Record(StringTable.FCD());
            commandCompleted?.Invoke();
            return;
        }

        // The sidecar is written before the action runs, so it holds the request even if the
        // handler then throws.
        WriteLdcReconstructionSidecar(document, ldcReconstructionDialogResult.Request, ldcReconstructionDialogResult.Action.ToString());
        switch (ldcReconstructionDialogResult.Action)
        {
            case LdcReconstructionDialogAction.SelectTiePoint:
            case LdcReconstructionDialogAction.Preview:
                await ReconstructLdcForDocumentAsync(document, dialog);
                await ReconstructLdcAsync(dialog);
                break;

            case LdcReconstructionDialogAction.LoadTraverseData:
            case LdcReconstructionDialogAction.CommandLinePreview:
                await LoadLdcTraverseDataAsync(dialog);
                await ReconstructLdcAsync(dialog);
                break;

            case LdcReconstructionDialogAction.SaveTraverseData:
            case LdcReconstructionDialogAction.Draw:
                await TrySaveLdcTraverseDataAsync(dialog, document);
                await ReconstructLdcAsync(dialog);
                break;

            case LdcReconstructionDialogAction.SaveCoordinates:
            case LdcReconstructionDialogAction.CommandLineDraw:
                await SaveLdcCoordinatesAsync(dialog, document);
                await ReconstructLdcAsync(dialog);
                break;

            case LdcReconstructionDialogAction.DrawParcel:
            case LdcReconstructionDialogAction.PreviewDraw:
                await CreateLdcParcelEntitiesAsync(dialog, document);
                await ReconstructLdcAsync(dialog);
                break;

            case LdcReconstructionDialogAction.Close:
            case LdcReconstructionDialogAction.BatchMode:
                // The command is logged as finished and commandCompleted is raised only when
                // CheckLdcAsync returns false. On true, this method does nothing more.
                if (!await CheckLdcAsync(dialog, document))
                {
                    CommandLineService.Record(StringTable.FCD());
                    commandCompleted?.Invoke();
                }

                break;

            // Of all the exit paths, only this fallback also refreshes the view state.
            default:
                CommandLineService.Record(StringTable.FCd());
                RefreshViewState();
                commandCompleted?.Invoke();
                break;
        }
    }

    private async Task OpenCloudProjectAsync(string projectPath)
    {
        CadOpenDocument activeDocument = documentService.ActiveDocument;
        // The save is tried only when IsDirtyAfterOptionalSave reports true. If that save fails,
        // the import is skipped and the open document is kept.
        if (activeDocument.IsDirtyAfterOptionalSave(true) && !await SaveDocumentAsync(activeDocument, projectPath, true))
        {
            CommandLineService.Record(StringTable.FCE());
            return;
        }

        try
        {
            // From here on, every step uses ProjectFilePath from the import result, not the
            // projectPath argument.
            CloudProjectCopyResult projectCopyResult = cloudProjectService.ImportProjectFile(projectPath);
            if (!await OpenDrawingFileAsync(projectCopyResult.ProjectFilePath))
            {
                await ShowMessageAsync(StringTable.FCe(), StringTable.FCF() + projectCopyResult.ProjectFilePath);
                return;
            }

            // The sync status is refreshed once the drawing opens, before the upload starts.
            RefreshCloudSyncStatus();
            CommandLineService.Record(StringTable.FCf() + projectCopyResult.ProjectFilePath);
            // The upload message is logged and shown whatever the outcome. Exceptions from the
            // import, the open or the upload land in the catch below and are shown as a message.
            CloudOperationResult result = await cloudProjectService.UploadProjectAsync(projectCopyResult.ProjectFilePath, CreateProgressReporter());
            string text = StringTable.FCG() + projectCopyResult.ProjectFilePath + StringTable.bji() + result.Message;
            CommandLineService.Record(result.Message);
            await ShowMessageAsync(StringTable.FCe(), text);
        }
        catch (Exception ex)
        {
            CommandLineService.Record(StringTable.FCg() + ex.Message);
            await ShowMessageAsync(StringTable.FCH(), ex.Message);
        }
    }

    private async Task<CloudSyncPanelState> GetCloudSyncPanelStateAsync()
    {
        string syncRoot = GetCloudSyncRoot();
        SyncStatus syncInfo = cloudProjectService.ResolveProject(syncRoot);
        MailSettings connection = await cloudProjectService.GetCurrentAsync();
        // There are three cases. If the connection is not configured, its Message is shown. If it
        // is configured and connected, the email is shown, or fixed text when the email is blank.
        // If it is configured but not connected, other fixed text is shown.
        string statusText = connection.IsConfigured
            ? (connection.IsConnected ? (string.IsNullOrWhiteSpace(connection.Email) ? StringTable.FCh() : connection.Email) : StringTable.bDN())
            : connection.Message;
        // Uses the later of the push and pull times. On a tie the pull time is used. With no
        // value, the fallback text at the end of the constructor call is shown instead of a
        // relative time.
        DateTimeOffset? lastActivity = syncInfo.LastPushedAt > syncInfo.LastPulledAt ? syncInfo.LastPushedAt : syncInfo.LastPulledAt;
        string activityText = syncInfo.ActivityKind switch
        {
            CloudSyncActivityKind.Second => StringTable.FCI(),
            CloudSyncActivityKind.SecondAlt => StringTable.FCi(),
            CloudSyncActivityKind.FirstAlt => StringTable.bDO(),
            _ => StringTable.FCJ(),
        };
        // A null email becomes an empty string, so the panel state never holds null here.
        string email = connection.Email;
        if (email == null)
        {
            email = string.Empty;
        }

        // The checklist items are projected into a new list, which is wrapped so the panel state
        // keeps its own copy apart from the service's checklist.
        List<CloudSyncChecklistItemViewModel> list = new List<CloudSyncChecklistItemViewModel>();
        list.AddRange(syncInfo.FolderValidation.Checklist.Select(DelegateCache.Instance.CreateCloudSyncChecklistItem));
        // The "missing folders" flag passed here is true as soon as one required folder is absent.
        return new CloudSyncPanelState(
            syncInfo.SyncRootPath,
            syncInfo.DisplaySyncRootPath,
            connection.IsConnected,
            email,
            statusText,
            syncInfo.FolderValidation.StatusText,
            syncInfo.FolderValidation.WarningText,
            syncInfo.FolderValidation.IsValid,
            syncInfo.FolderValidation.MissingRequiredFolders.Count > 0,
            new ListReadOnlyWrapper<CloudSyncChecklistItemViewModel>(list),
            activityText,
            syncInfo.SyncedFiles,
            syncInfo.ConflictCount,
            lastActivity.HasValue ? (FormatRelativeTime(lastActivity.Value) + StringTable.FCj()) : StringTable.bDo());
    }

    private async Task<CloudSyncViewModel> CreateCloudSyncViewModelAsync()
    {
        CloudSyncPanelState panelState = await GetCloudSyncPanelStateAsync();
        // Each delegate calls back into this class. SyncStatusAsync and RefreshStateAsync both
        // point to GetCloudSyncPanelStateAsync, so the panel can rebuild its state whenever it
        // needs to.
        CloudSyncViewModel result = new CloudSyncViewModel
        {
            LoginAsync = CheckCloudStatusAsync,
            LogoutAsync = RunConfirmedCloudActionAsync,
            ChangeSyncFolderAsync = SelectCloudSyncRootAsync,
            CreateMissingFoldersAsync = CreateMissingCloudFoldersAsync,
            CloudProjectsAsync = OpenCloudProjectAsync,
            PullLatestAsync = SyncCloudAsync,
            PushSeltaNoFolderAsync = SyncActiveDocumentToCloudAsync,
            SyncStatusAsync = GetCloudSyncPanelStateAsync,
            OpenSyncFolderAsync = OpenExplorerAsync,
            RefreshStateAsync = GetCloudSyncPanelStateAsync
        };
        // The state read above is applied before the view model is returned, so it starts out
        // showing current values.
        result.ApplyPanelState(panelState);
        return result;
    }

    private async Task CreateMissingCloudFoldersAsync()
    {
        string projectPath = GetCloudSyncRoot();
        SyncStatus syncInfo = cloudProjectService.ResolveProject(projectPath);
        // When nothing is missing, the method logs this and returns without asking the user.
        if (syncInfo.FolderValidation.MissingRequiredFolders.Count == 0)
        {
            CommandLineService.Record(StringTable.FCK());
            return;
        }

        // The prompt names the root and lists the missing folders, joined with a separator. If the
        // user declines, this is logged and the folder is left as it is.
        if (!await ShowConfirmationAsync(StringTable.FCk(), StringTable.FCL() + projectPath + StringTable.bji() + string.Join(StringTable.iR(), syncInfo.FolderValidation.MissingRequiredFolders)))
        {
            CommandLineService.Record(StringTable.FCl());
            return;
        }

        // Creates the folder structure under the root and then refreshes the sync status, so the
        // panel reflects the new folders.
        cloudFolderValidator.EnsureFolderStructure(projectPath);
        CommandLineService.Record(StringTable.FCM());
        RefreshCloudSyncStatus();
    }

    private async Task ApplyLocationProviderAsync()
    {
        // The flags are read before the await. The logged message checks them in order: Bluetooth
        // first, then Wifi, then Android, otherwise a fallback.
        bool isBluetoothSelected = IsBluetoothLocationProviderSelected;
        bool isWifiSelected = IsWifiLocationProviderSelected;
        bool isAndroidSelected = IsAndroidLocationProviderSelected;
        // The running overlay is stopped before the location state is refreshed and a redraw is
        // requested.
        await LocationOverlay.StopOverlayAsync();
        CommandLineService.Record(isBluetoothSelected ? StringTable.EfG() : (isWifiSelected ? StringTable.Efi() : (isAndroidSelected ? StringTable.EfH() : StringTable.FCm())));
        RefreshLocationState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }
}
