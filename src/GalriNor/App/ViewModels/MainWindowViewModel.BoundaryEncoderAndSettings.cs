/*
 * Handlers for the main window's dialog-driven commands: aligning a parcel to monuments, editing
 * settings, the approving signatory, arc-to-segment conversion, the audit report, auto-overlay
 * progress, the boundary encoder and callout labels. Most handlers follow one pattern. They record
 * a message and stop with commandCompleted when no document is open. Otherwise they show a dialog
 * and either record a cancel message or act on the result. Then they refresh view state and signal
 * completion. The boundary encoder differs: it re-shows its dialog in a loop, and it can hand off
 * to an entity-pick command whose callback posts back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Alignment;
using CloudSync2;
using Collections;
using Localization;
using Platform;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Project;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{

    private async Task StartAlignParcelToMonumentsAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.Ffz());
            commandCompleted?.Invoke();
            return;
        }

        GalriNor.App.CAD.Services.CadOpenDocument activeDocument = documentService.ActiveDocument;
        // The dialog is built from the active document's sidecar data, and the remaining work is
        // left to RunAlignParcelToMonumentsAsync.
        var dialog = new AlignParcelToMonumentsDialogViewModel(new AlignmentBuilder(), Engine, activeDocument.NodSidecarData);
        dialog.DrawingRefreshRequested += NotifyChanged;
        await RunAlignParcelToMonumentsAsync(dialog);
    }

    private async Task OpenSettingsAsync()
    {
        // The dialog edits a copy, so a null result (cancel) leaves the live appSettings
        // untouched.
        AppSettings? settings = await ShowSettingsDialogAsync(appSettings.CreateCopy());
        if (settings == null)
        {
            return;
        }

        appSettings = settings;
        appSettings.AppTheme = AppThemeConverter.ResolveTheme(appSettings.AppTheme);
        // Support settings are ensured and the support root applied before storage is chosen,
        // because the factory receives appSettings. An injected storageService takes precedence
        // over a freshly created one.
        SupportFilesHelper.EnsureSupportSettings(appSettings, null);
        SupportFilesHelper.ApplySupportRoot(appSettings, null);
        projectStorage = storageService ?? ProjectStorageServiceFactory.Create(appSettings, settingsStore);
        // Toolbar size and layout are normalized first, then pushed to the bound properties, and
        // only then applied. The saved file therefore holds resolved values.
        appSettings.ToolbarSize = NormalizeToolbarSize(appSettings.ToolbarSize);
        appSettings.ToolbarLayout = ResolveLayout(appSettings.ToolbarLayout);
        SelectedToolbarProfile = appSettings.ToolbarLayout.SelectedProfile;
        SelectedToolbarSize = appSettings.ToolbarSize;
        IsToolbarMoveModeEnabled = appSettings.ToolbarMoveModeEnabled;
        ApplyToolbarLayout(appSettings.ToolbarLayout, false);
        settingsStore.Save(appSettings);
        AppThemeConverter.ApplyTheme(appSettings.AppTheme);
        ApplySettingsToEngine();
        // Change notifications for six properties whose names come from the string table.
        OnPropertyChanged(StringTable.EDg());
        OnPropertyChanged(StringTable.aQV());
        OnPropertyChanged(StringTable.BCO());
        OnPropertyChanged(StringTable.Eqk());
        OnPropertyChanged(StringTable.Ge());
        OnPropertyChanged(StringTable.JT());
        CommandLineService.Record(StringTable.FGA());
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private async Task ShowApprovingSignatoryAsync()
    {
        await RunApprovingSignatoryDialogAsync(ShowApprovingSignatoryDialogAsync);
    }

    /// <summary>
    /// Showing the dialog is delegated to offerSignatory. A false result records a message and
    /// signals completion, while a true result ends here with nothing further. The dialog receives
    /// callbacks for saving, confirmation and messages.
    /// </summary>
    internal async Task RunApprovingSignatoryDialogAsync(Func<ApprovingSignatoryDialogViewModel, Task<bool>> offerSignatory)
    {
        ApprovingSignatoryRecord record = SignatoryStore.ReadRecordFromSidecar(documentService.ActiveDocument.NodSidecarData, null);
        ApprovingSignatoryDialogViewModel dialog = new ApprovingSignatoryDialogViewModel(signatoryStore, record, SaveApprovingSignatory, ShowConfirmationAsync, ShowMessageAsync);
        if (!(await offerSignatory(dialog)))
        {
            CommandLineService.Record(StringTable.FGa());
            commandCompleted?.Invoke();
        }

    }
    private async Task ConvertArcToSegmentsAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FGB());
            commandCompleted?.Invoke();
            return;
        }

        ArcToSegmentsDialogViewModel dialog = new ArcToSegmentsDialogViewModel();
        ArcToSegmentsDialogResult? result = await ShowArcToSegmentsDialogAsync(dialog);
        // A null result means the dialog was dismissed. Otherwise ArcToSegmentsCommand starts with
        // the chosen options, and completion is signalled right after it starts.
        if (result == null)
        {
            CommandLineService.Record(StringTable.ejU());
            commandCompleted?.Invoke();
        }
        else
        {
            cadInputController.StartCommand(new ArcToSegmentsCommand(Engine, CommandLineService, result.Options), CadToolKind.Revert);
            RefreshViewState();
            commandCompleted?.Invoke();
        }

    }

    private async Task ShowAuditReportAsync()
    {
        // This is recorded before the document check, so it is logged even when nothing is open.
        CommandLineService.Record(StringTable.FGb());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FGC());
            commandCompleted?.Invoke();
            return;
        }

        // The report is built and written in a single call. The dialog gets callbacks that select
        // or zoom to text entities found by value.
        AuditReport parcelAreaResult = new AuditReportBuilder().BuildAndWriteReport(documentService.ActiveDocument);
        AuditReportDrawingDialogViewModel dialog = new AuditReportDrawingDialogViewModel(
            parcelAreaResult,
            SelectTextEntityByValue,
            ZoomToTextEntityByValue);
        await ShowAuditReportDrawingDialogAsync(dialog);
        // After the dialog closes, the fail, warning, pass and info counts are logged in that
        // order, joined by string-table separators.
        CommandLineService.Record(StringTable.FGc() + parcelAreaResult.Summary.FailCount + StringTable.bcX() + parcelAreaResult.Summary.WarningCount + StringTable.bcx() + parcelAreaResult.Summary.PassCount + StringTable.bcY() + parcelAreaResult.Summary.InfoCount);
        commandCompleted?.Invoke();
    }

    private async Task<CancellationTokenSource?> BeginAutoOverlayProgressAsync()
    {
        // Any previous token source is disposed before it is replaced, so only the newest run can
        // be cancelled through the field.
        autoOverlayCancellation?.Dispose();

        autoOverlayCancellation = new CancellationTokenSource();
        AutoOverlayProgressStatusText = StringTable.Ecr();
        AutoOverlayProgressDetailText = string.Empty;
        AutoOverlayProgressValue = 0.0;
        IsAutoOverlayProgressIndeterminate = true;
        CanCancelAutoOverlayDownload = true;
        IsAutoOverlayProgressVisible = true;
        // Awaiting an empty delegate at Render priority, followed by a 120 ms delay, gives the
        // progress overlay a chance to appear before the caller starts work.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(delegate
        {
        }, Avalonia.Threading.DispatcherPriority.Render);
        await Task.Delay(120);
        return autoOverlayCancellation;
    }

    private async Task StartBoundaryEncoderAsync()
    {
        CommandLineService.Record(StringTable.FGD());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FGd());
            commandCompleted?.Invoke();
            return;
        }

        await RunBoundaryEncoderAsync(new BdryEncoderDialogViewModel());
    }

    private async Task RunBoundaryEncoderAsync(BdryEncoderDialogViewModel dialogViewModel)
    {
        // One writer is reused across every pass of the loop. The same dialog view model also
        // keeps its state between passes.
        BoundaryEncoderService writer = new BoundaryEncoderService();
        while (true)
        {
            BdryEncoderDialogResult? result = await ShowBdryEncoderDialogAsync(dialogViewModel);
            // On null or Cancel, the dialog's current request is still written to the record, so
            // edits persist. Only after that is completion signalled and the loop exited.
            if (result == null || result.Action == BdryEncoderDialogAction.Cancel)
            {
                WriteBoundaryEncoderRecord(documentService.ActiveDocument, dialogViewModel.BuildRequest());
                CommandLineService.Record(StringTable.FGE());
                RefreshViewState();
                commandCompleted?.Invoke();
                break;
            }
            GalriNor.App.CAD.Services.CadOpenDocument activeDocument = documentService.ActiveDocument;
            switch (result.Action)
            {
                case BdryEncoderDialogAction.Write:
                    {
                        BdryEncoderDrawResult drawResult = writer.Draw(activeDocument.Engine, activeDocument.NodSidecarData, result.Request.Rows, result.Request.TiePointNorthing, result.Request.TiePointEasting, result.Request.TiePointDescription, result.Request.UseCoordinates, result.Request.DrawTieLine);
                        // The record is written whether or not drawing succeeded.
                        WriteBoundaryEncoderRecord(activeDocument, dialogViewModel.BuildRequest());
                        CommandLineService.Record(drawResult.Message);
                        RefreshViewState();
                        // Success ends the command. Failure breaks out of the switch, and the loop
                        // reshows the dialog so the input can be corrected.
                        if (drawResult.Success)
                        {
                            commandCompleted?.Invoke();
                            return;
                        }
                        break;
                    }
                case BdryEncoderDialogAction.PickEntity:
                    // If the encoding can be applied directly, the loop reopens the dialog.
                    // Otherwise a pick command starts that accepts only ScPolyline entities, and
                    // this method returns without reshowing the dialog.
                    if (!TryApplyPolylineEncoding(dialogViewModel, writer))
                    {
                        CommandLineService.Record(StringTable.eOP());
                        CommandManager.StartCommand(new BdryEncoderEntityPickCommand(Engine, CommandLineService, StringTable.FGe(), StringTable.eOP(), (ScEntity entity) => entity is ScPolyline, delegate (ScEntity entity)
                        {
                            // The pick callback posts ApplyEncodingToEntity to the UI thread
                            // instead of running it inline.
                            Dispatcher.UIThread.Post(() => ApplyEncodingToEntity(dialogViewModel, writer, entity));
                        }), CadToolKind.Text);
                        commandCompleted?.Invoke();
                        return;
                    }
                    break;
                case BdryEncoderDialogAction.EditHeader:
                    // After the header edit finishes, the loop shows the encoder dialog again with
                    // the same view model.
                    await RunBoundaryEncoderForDocumentAsync(activeDocument, dialogViewModel);
                    break;
            }
        }
    }

    private async Task StartCalloutLabelAsync()
    {
        CommandLineService.Record(StringTable.eOA());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.FGF());
            commandCompleted?.Invoke();
            return;
        }

        var activeDocument = documentService.ActiveDocument;
        // The dialog is prefilled with the string values stored in the active document's sidecar
        // data under a string-table key.
        Dictionary<string, string> values = SidecarStore.CollectStringValues(activeDocument.NodSidecarData, StringTable.EgT());
        CalloutLabelDialogViewModel dialogViewModel = new CalloutLabelDialogViewModel(values);
        CalloutLabelDialogResult? calloutLabelDialogResult = await ShowCalloutLabelDialogAsync(dialogViewModel);
        if (calloutLabelDialogResult == null)
        {
            CommandLineService.Record(StringTable.FGf());
            commandCompleted?.Invoke();
        }
        else
        {
            // The dialog values are written as a sidecar revision before the command is created.
            // The command is then given the same document's sidecar data.
            WriteSidecarRevision(activeDocument, dialogViewModel.ToDictionary());
            CalloutLabelCommand command = new CalloutLabelCommand(Engine, CommandLineService, calloutLabelDialogResult.Options, activeDocument.NodSidecarData);
            cadInputController.StartCommand(command, CadToolKind.Align);
            RefreshViewState();
            commandCompleted?.Invoke();
        }
    }
}
