/*
 * Runs a group of main-window commands: a document check, a text width factor change, claimant
 * labelling and several cloud project actions. Each one writes progress and outcome messages to
 * CommandLineService and stops early when a dialog or confirmation is cancelled; the
 * document-based commands also stop early when no document is open. Most exit paths invoke
 * commandCompleted. Commands that need picking in the drawing are handed to
 * cadInputController.StartCommand, followed by RefreshViewState. Claimant labelling loops: a
 * Preview answer starts a text-pick command whose callbacks post a new StartClaimantLabelAsync,
 * which reopens the dialog. Cloud actions call cloudProjectService and then RefreshCloudSyncStatus
 * so the shown status follows each operation.
 */
using Avalonia;
using CadImport;
using CloudSync2;
using Collections;
using Geometry;
using Localization;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Commands;
using GalriNor.App.Models;
using GalriNor.App.Services;
using GalriNor.App.Services.Cloud;
using GalriNor.App.Views;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    public async Task RunDocumentCheckAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FGG());
            commandCompleted?.Invoke();
            return;
        }
        // Awaiting an already completed task continues synchronously, so the check runs at once
        // through TryRunCommandName. Only a successful run refreshes the active document and
        // requests a redraw.
        await Task.CompletedTask;
        if (cadInputController.TryRunCommandName(StringTable.awo()))
        {
            documentService.RefreshActiveDocument();
            redrawRequested?.Invoke();
        }
        else
        {
            CommandLineService.Record(StringTable.FGg());
        }
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    public async Task ChangeTextWidthFactorAsync()
    {
        CommandLineService.Record(StringTable.FGH());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FGh());
            commandCompleted?.Invoke();
            return;
        }
        ChangeTextWidthFactorDialogViewModel dialogViewModel = new ChangeTextWidthFactorDialogViewModel(Engine);
        ChangeTextWidthFactorDialogResult result = await ShowChangeTextWidthFactorDialogAsync(dialogViewModel);
        // A null result means the dialog was dismissed. Otherwise the Options it returns configure
        // the command that is started below.
        if (result == null)
        {
            CommandLineService.Record(StringTable.FGI());
            commandCompleted?.Invoke();
            return;
        }
        cadInputController.StartCommand(new TextWidthFactorCommand(Engine, CommandLineService, result.Options), CadToolKind.Split, true);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Carries the previewed claimant options through the text pick: the picked text reopens the
    /// dialog with it as the claimant text, and a cancelled pick reopens it unchanged.
    /// </summary>
    private sealed class ClaimantLabelContext
    {
        /// <summary>
        /// StartClaimantLabelAsync sets both fields before handing out the callbacks. The null!
        /// initialisers only silence nullability warnings.
        /// </summary>
        public MainWindowViewModel Owner = null!;
        public ClaimantLabelOptions Options = null!;

        public void PostClaimantText(string text)
        {
            // with makes a new options value in which only ClaimantText is replaced. A null pick
            // becomes an empty string, so the reopened dialog always receives a string.
            ClaimantLabelOptions options = Options with { ClaimantText = text ?? string.Empty };
            // Posting defers the restart to the UI thread queue, so the dialog is not reopened
            // from inside the pick command's callback. The returned task is discarded, so its
            // exceptions are not observed here.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = Owner.StartClaimantLabelAsync(options));
        }

        public void PostApply()
        {
            // Copying Options into a local fixes the value the posted lambda will use at the
            // moment of the call.
            ClaimantLabelOptions options = Options;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = Owner.StartClaimantLabelAsync(options));
        }
    }

    public async Task StartClaimantLabelAsync(ClaimantLabelOptions initialOptions)
    {
        ClaimantLabelContext context = new ClaimantLabelContext();
        context.Owner = this;
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FGi());
            commandCompleted?.Invoke();
            return;
        }
        CommandLineService.Record(StringTable.enm());
        // With no initial options the view model is built from a null string. Otherwise it is
        // prefilled with the earlier options, which is how each reopen restores the user's
        // entries.
        ClaimantLabelManualViewModel dialogViewModel = ((initialOptions == null) ? new ClaimantLabelManualViewModel((string)null) : new ClaimantLabelManualViewModel(initialOptions));
        ClaimantLabelDialogResult result = await ShowClaimantLabelDialogAsync(dialogViewModel);
        if (result == null || result.Action == ClaimantLabelDialogAction.Cancel)
        {
            CommandLineService.Record(StringTable.FGJ());
            commandCompleted?.Invoke();
            return;
        }
        if (result.Action == ClaimantLabelDialogAction.Preview)
        {
            // A Preview result without options falls back to the defaults, so the pick callbacks
            // never copy a null value.
            context.Options = result.Options ?? CreateDefaultClaimantLabelOptions();
            // commandCompleted fires right after the pick command starts. The dialog comes back
            // later only through the posted callbacks, as a separate StartClaimantLabelAsync call.
            cadInputController.StartCommand(new ClaimantLabelGetTextCommand(Engine, CommandLineService, context.PostClaimantText, context.PostApply), CadToolKind.Disable, false);
            RefreshViewState();
            commandCompleted?.Invoke();
            return;
        }
        ClaimantLabelOptions options = result.Options;
        if (options == null)
        {
            CommandLineService.Record(StringTable.FGJ());
            commandCompleted?.Invoke();
            return;
        }
        // Manual mode needs non-blank claimant text. The recursive call reopens the dialog with
        // the same options, and each blank submission adds one nested await that fires
        // commandCompleted again on its own exit.
        if (!options.FromParcelDefinition && string.IsNullOrWhiteSpace(options.ClaimantText))
        {
            CommandLineService.Record(StringTable.FGj());
            commandCompleted?.Invoke();
            await StartClaimantLabelAsync(options);
            return;
        }
        if (options.FromParcelDefinition)
        {
            // The returned count picks the message. Zero or less gives the no-labels form, while
            // for example 3 gives "3" followed by the parcel-type text.
            int num2 = new ClaimantLabeler().AddClaimantLabelsToPolylines(Engine, options, documentService.ActiveDocument.NodSidecarData);
            string text = ((options.ParcelType == ClaimantLabelParcelType.PolylineParcel) ? StringTable.amF() : StringTable.amf());
            CommandHistory commandHistory = CommandLineService;
            commandHistory.Record(num2 switch
            {
                <= 0 => string.Concat(StringTable.FGK(), text, StringTable.FGk()),
                _ => $"{num2}{StringTable.FGL()}{text}{StringTable.aRH()}", 
            });
            // The document is refreshed and redrawn only when at least one label was added.
            if (num2 > 0)
            {
                documentService.RefreshActiveDocument();
                redrawRequested?.Invoke();
            }
            RefreshViewState();
            commandCompleted?.Invoke();
            return;
        }
        // Manual mode with text present starts a source-text command that receives the options and
        // the active document's sidecar data.
        cadInputController.StartCommand(new ClaimantLabelManualSourceTextCommand(Engine, CommandLineService, options, documentService.ActiveDocument.NodSidecarData), CadToolKind.Disable, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    public async Task CheckCloudStatusAsync()
    {
        CommandLineService.Record(StringTable.FGl());
        // The Message of the returned MailSettings is both shown in a dialog and recorded.
        MailSettings settings = await cloudProjectService.GetProjectsAsync();
        RefreshCloudSyncStatus();
        await ShowMessageAsync(StringTable.FGM(), settings.Message);
        CommandLineService.Record(settings.Message);
        commandCompleted?.Invoke();
    }

    public async Task RunConfirmedCloudActionAsync()
    {
        CommandLineService.Record(StringTable.FGm());
        // If the user declines, nothing is initialised and the cloud status is not refreshed.
        if (!await ShowConfirmationAsync(StringTable.FGN(), StringTable.FGn()))
        {
            CommandLineService.Record(StringTable.FGO());
            commandCompleted?.Invoke();
            return;
        }
        await cloudProjectService.InitializeAsync();
        RefreshCloudSyncStatus();
        await ShowMessageAsync(StringTable.FGN(), StringTable.FGo());
        CommandLineService.Record(StringTable.FGP());
        commandCompleted?.Invoke();
    }

    public async Task OpenCloudProjectAsync()
    {
        CommandLineService.Record(StringTable.FGp());
        try
        {
            // The try covers listing, picking and syncing. Any exception is logged and shown
            // through ClassifyErrorMessage, and the finally block refreshes status and fires
            // commandCompleted on every path, including the early returns.
            IReadOnlyList<CloudItemInfo> projects = await cloudProjectService.ListProjectsAsync();
            if (projects.Count == 0)
            {
                await ShowMessageAsync(StringTable.LS(), StringTable.FGQ());
                return;
            }
            CloudItemInfo project = await ShowCloudProjectsDialogAsync(projects);
            if (project == null)
            {
                CommandLineService.Record(StringTable.FGq());
                return;
            }
            // The sync uses the conflict dialog as its callback and reports progress through a new
            // reporter.
            CloudOperationResult result = await cloudProjectService.SyncProjectToFolderAsync(project, GetCloudSyncRoot(), ShowCloudSyncConflictDialogAsync, CreateProgressReporter());
            await HandleCloudResultAsync(StringTable.LS(), result, true);
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, StringTable.FGR());
            await ShowMessageAsync(StringTable.LS(), ClassifyErrorMessage(ex));
        }
        finally
        {
            RefreshCloudSyncStatus();
            commandCompleted?.Invoke();
        }
    }

    public async Task ShowCloudSyncAsync()
    {
        CommandLineService.Record(StringTable.FGr());
        CloudSyncViewModel syncViewModel = await CreateCloudSyncViewModelAsync();
        await ShowCloudSyncDialogAsync(syncViewModel);
        RefreshCloudSyncStatus();
        commandCompleted?.Invoke();
    }

    public async Task ShowCloudDiagnosticsAsync()
    {
        CommandLineService.Record(StringTable.FGS());
        string syncRoot = GetCloudSyncRoot();
        // The status is resolved before the upload, so the text recorded at the end shows the
        // state as it was before uploading.
        SyncStatus status = cloudProjectService.ResolveProject(syncRoot);
        RefreshCloudSyncStatus();
        // The default token can never be cancelled, so the upload runs to completion from here.
        string result = (await cloudProjectService.UploadProjectAsync(syncRoot, null, default(CancellationToken))).Message;
        await ShowMessageAsync(StringTable.FGs(), result);
        CommandLineService.Record(status.Text);
    }
}
