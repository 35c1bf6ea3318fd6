/*
 * Runs the main window's map-data download, plot-boundary mapping file, more-settings and
 * sketch-plan creation commands. Each command opens a dialog, writes progress lines through
 * CommandLineService, and invokes commandCompleted on every path out. Map-data download loops so
 * the user can refine the area before inserting, and each change to the drawing is followed by
 * Engine.MarkDirty and RefreshActiveDocument. Sketch-plan creation reads settings from the
 * drawing's sidecar data and, in selected mode, waits on the CAD selection command through
 * PickAutomapLinesForSketchPlanAsync. It then hands off to sketchPlanBuilder and shows a
 * completion dialog that opens files through OpenExportOutputFilesAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alignment;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.Survey;
using GalriNor.App.Services.UI;
namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Lets the user pick the parcel polylines to make sketch plans for. Finishing with nothing
    /// picked, or cancelling, gives null.
    /// </summary>
    private Task<IReadOnlyList<ScPolyline>?> PickAutomapLinesForSketchPlanAsync()
    {
        // The awaiting caller resumes asynchronously, not inline inside the selection command's
        // callback. TrySetResult ignores any later callback once a result is set, and an empty
        // pick is turned into null.
        var completion = new TaskCompletionSource<IReadOnlyList<ScPolyline>?>(TaskCreationOptions.RunContinuationsAsynchronously);
        cadInputController.StartCommand(
            new global::GalriNor.App.CAD.Commands.MultiSketchParcelSelectionCommand(
                Engine,
                CommandLineService,
                polylines => completion.TrySetResult(polylines.Count == 0 ? null : polylines)),
            global::Collections.CadToolKind.Text,
            false);
        // The method returns the pending task right after starting the command, without waiting
        // for the pick.
        RefreshViewState();
        return completion.Task;
    }

    /// <summary>
    /// Opens every output file with its default program; the result fails when any file could not
    /// be opened, and its message lists the failures.
    /// </summary>
    private async Task<ExportCompletionOpenFilesResult> OpenExportOutputFilesAsync(IReadOnlyList<string> filePaths)
    {
        // Every path is tried even after one fails, so the result reports all failures together.
        var failures = new List<string>();
        foreach (string path in filePaths)
        {
            var opened = await global::Workflows.FileOpenerService.Current.OpenFileAsync(path);
            if (!opened.Succeeded)
            {
                failures.Add(opened.Message);
            }
        }

        // With three paths that all open, the message is "3 file(s) opened."; an empty list also
        // succeeds with "0 file(s) opened.". Failure messages are joined one per line.
        return failures.Count == 0
            ? ExportCompletionOpenFilesResult.CreateSuccess(filePaths.Count + " file(s) opened.")
            : new ExportCompletionOpenFilesResult(false, string.Join(Environment.NewLine, failures));
    }

    private async Task OpenMapDataDownloadDialogAsync()
    {
        // The document is captured once, so every pass of the loop, including downloads started
        // from the dialog, works on this same drawing.
        CadOpenDocument document = documentService.ActiveDocument;

        // The first request is built from the drawing's sidecar data, so earlier saved choices are
        // shown again.
        MapDataDownloadRequest request = mapDataDownloader.Create(document.NodSidecarData);
        string statusMessage = StringTable.MainWindowCommandCadReadyToGenerateMapData();

        // Only the RefineArea action goes round again; every other outcome returns.
        while (true)
        {
            // The dialog is rebuilt on each pass so it shows the latest request and status
            // message.
            MapDataDownloadDialogViewModel dialog = new MapDataDownloadDialogViewModel(request, statusMessage)
            {
                DownloadAndInsertAsync = async (dialogRequest, progress, cancellationToken) =>
                    await mapDataDownloader.DownloadAndInsertAsync(
                        document,
                        dialogRequest,
                        progress,
                        cancellationToken)
            };

            MapDataDownloadDialogResult? result = await ShowMapDataDownloadDialogAsync(dialog);
            // A dialog closed without a result counts the same as Cancel.
            if (result is null || result.Action == MapDataDownloadDialogAction.Cancel)
            {
                CommandLineService.Record(StringTable.MainWindowCommandCadDownloadMapDataCancelled());
                commandCompleted?.Invoke();
                return;
            }

            // The dialog's edited request is taken before branching, so edits survive a refine
            // pass.
            request = result.Request;

            if (result.Action == MapDataDownloadDialogAction.DownloadAndInsert)
            {
                // The request is saved into the sidecar data before the drawing is marked dirty
                // and refreshed.
                mapDataDownloader.PersistRequest(document.NodSidecarData, request, statusMessage);

                Engine.MarkDirty();
                documentService.RefreshActiveDocument();

                CommandLineService.Record(StringTable.MainWindowCommandCadMapDataInserted());
                RefreshViewState();
                commandCompleted?.Invoke();
                return;
            }

            if (result.Action == MapDataDownloadDialogAction.RefineArea)
            {
                // The request is saved with a pick-area status before the pick starts, so the
                // drawing records that a pick is under way.
                mapDataDownloader.PersistRequest(
                    document.NodSidecarData,
                    request,
                    StringTable.MainWindowCommandCadMapDataPickRefinedArea());

                Engine.MarkDirty();
                documentService.RefreshActiveDocument();

                MapDataDownloadArea? refinedArea = await PickMapDataDownloadAreaAsync();
                // A null refined area clears SelectedArea on the copied request.
                request = request with
                {
                    SelectedArea = refinedArea
                };

                // A null or invalid area gives the cancelled status; only a valid area gives the
                // preview-ready status.
                statusMessage = refinedArea is not null && refinedArea.IsValid
                    ? StringTable.MainWindowCommandCadMapDataRefinedAreaPreviewReady()
                    : StringTable.MainWindowCommandCadMapDataRefinedAreaCancelled();

                mapDataDownloader.PersistRequest(document.NodSidecarData, request, statusMessage);
                Engine.MarkDirty();
                documentService.RefreshActiveDocument();
                RefreshViewState();
                // Reopens the dialog with the updated request and status.
                continue;
            }

            // Any action other than Cancel, DownloadAndInsert or RefineArea downloads here, with a
            // progress sink that discards reports and no cancellation.
            Progress<MapDataDownloadProgress> progressPerspective = new Progress<MapDataDownloadProgress>(_ => { });
            MapDataDownloadResult downloadResult = await mapDataDownloader.DownloadAndInsertAsync(
                document,
                request,
                progressPerspective,
                CancellationToken.None);

            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();

            // The same status text goes to the command line and to a message box.
            CommandLineService.Record(downloadResult.StatusMessage);
            await ShowMessageAsync(StringTable.MainWindowCommandCadDownloadMapDataTitle(), downloadResult.StatusMessage);
            commandCompleted?.Invoke();
            return;
        }
    }
    private async Task OpenMappingFileDialogAsync()
    {
        CommandLineService.Record(StringTable.MainWindowMenuMorePlotBoundaryMappingFile());
        CommandLineService.Record(StringTable.MainWindowCommandPlotBoundaryMappingOpening());

        // The dialog reports through the window's message, confirmation and status callbacks.
        var dialog = new MappingFileDialogViewModel(
            ShowMessageAsync,
            ShowConfirmationAsync,
            RecordMappingFileStatus,
            null);

        await ShowMappingFileDialogAsync(dialog);
        CommandLineService.Record(StringTable.MainWindowCommandPlotBoundaryMappingClosed());
        commandCompleted?.Invoke();
    }

    private async Task OpenMoreSettingsLauncherDialogAsync()
    {
        MoreSettingsLauncherDialogViewModel dialog = new MoreSettingsLauncherDialogViewModel(
            RunMoreSettingsOptionAsync);

        // Each option picked in the launcher runs RunMoreSettingsOptionAsync, which invokes
        // commandCompleted too, so closing the launcher invokes it once more.
        await ShowMoreSettingsLauncherDialogAsync(dialog);
        CommandLineService.Record(StringTable.MainWindowCommandMoreSettingsClosed());
        commandCompleted?.Invoke();
    }

    private async Task RunMoreSettingsOptionAsync(MoreSettingsOption option)
    {
        // The target is used only for its label in the opening line.
        MoreSettingsTarget target = GetMoreSettingsTarget(option);
        CommandLineService.Record(string.Concat(StringTable.MainWindowCommandMoreSettingsOpening(), target.Label, StringTable.MessageSuffix()));

        // An option with no case here only records the opening line and completes.
        switch (option)
        {
            case MoreSettingsOption.StandardTitleBlocks:
                await ShowStandardTitleBlocksDialogAsync(
                    new StandardTitleBlocksDialogViewModel(
                        ShowMessageAsync,
                        CommandLineService.Record));
                CommandLineService.Record(StringTable.MainWindowCommandStandardTitleBlocksClosed());
                break;

            case MoreSettingsOption.SketchPlanCertification:
                await ShowSketchPlanCertificationDialogAsync(
                    new SketchPlanCertificationDialogViewModel(
                        ShowMessageAsync,
                        CommandLineService.Record));
                CommandLineService.Record(StringTable.MainWindowCommandSketchPlanCertificationSettingsClosed());
                break;

            case MoreSettingsOption.ConformityCertification:
                // Conformity certification starts from the currently selected document key and
                // saves through SaveDocumentKey.
                await ShowConformityCertificationDialogAsync(
                    new ConformityCertificationDialogViewModel(
                        ReadSelectedDocumentKey(),
                        ShowMessageAsync,
                        SaveDocumentKey,
                        CommandLineService.Record));
                CommandLineService.Record(StringTable.MainWindowCommandConformityCertificationSettingsClosed());
                break;

            case MoreSettingsOption.AuthorityToPrint:
                // Authority-to-print settings are saved as sidecar entries through
                // SaveSidecarEntries.
                await ShowAuthorityToPrintDialogAsync(
                    new AuthorityToPrintDialogViewModel(
                        ShowMessageAsync,
                        SaveSidecarEntries,
                        CommandLineService.Record));
                CommandLineService.Record(StringTable.MainWindowCommandAuthorityToPrintSettingsClosed());
                break;

            case MoreSettingsOption.CustomSketchPlan:
                await ShowCustomSketchPlanDialogAsync(
                    new CustomSketchPlanDialogViewModel(
                        ShowMessageAsync,
                        CommandLineService.Record));
                CommandLineService.Record(StringTable.MainWindowCommandCustomSketchPlanSettingsClosed());
                break;

            case MoreSettingsOption.FieldNotesCover:
                await ShowFieldNotesCoverDialogAsync(
                    new FieldNotesCoverDialogViewModel(
                        ShowMessageAsync,
                        CommandLineService.Record));
                CommandLineService.Record(StringTable.MainWindowCommandFieldNotesCoverSettingsClosed());
                break;
        }

        commandCompleted?.Invoke();
    }

    private async Task OpenSketchPlanCreationDialogAsync()
    {
        CommandLineService.Record(StringTable.MainWindowCommandCreateSketchPlansStarting());

        // Checked before ActiveDocument is read, so the command ends early when no drawing is
        // open.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.MainWindowCommandCreateSketchPlansNoOpenDrawing());
            commandCompleted?.Invoke();
            return;
        }

        CadOpenDocument document = documentService.ActiveDocument;

        // Dialog defaults come from the drawing's sketch-plan settings section.
        Dictionary<string, string> initialValues = SidecarStore.CollectStringValues(
            document.NodSidecarData,
            StringTable.MainWindowCommandCreateSketchPlansSettingsSection());

        // Fall back to the save-as value stored in the drawing when the settings hold none.
        if (!initialValues.TryGetValue(StringTable.MainWindowCommandCreateSketchPlansOverrideSaveas(), out string? saveAsOverride) ||
            string.IsNullOrWhiteSpace(saveAsOverride))
        {
            // The Lecn entry wins over the override save-as entry stored in the sidecar data;
            // either is used only when not blank.
            string? storedSaveAs = ReadSidecarValue(document.NodSidecarData, StringTable.MainWindowCommandCreateSketchPlansLecn())
                ?? ReadSidecarValue(document.NodSidecarData, StringTable.MainWindowCommandCreateSketchPlansOverrideSaveas());
            if (!string.IsNullOrWhiteSpace(storedSaveAs))
            {
                initialValues[StringTable.MainWindowCommandCreateSketchPlansOverrideSaveas()] = storedSaveAs;
            }
        }

        // The working folder is resolved from the document and the collected values.
        MultiSketchPlanDialogViewModel dialog = new MultiSketchPlanDialogViewModel(
            ResolveWorkingFolder(document, initialValues),
            initialValues);

        MultiSketchPlanDialogResult? result = await ShowMultiSketchPlanDialogAsync(dialog);
        if (result is null)
        {
            CommandLineService.Record(StringTable.MainWindowCommandCreateSketchPlansCancelled());
            commandCompleted?.Invoke();
            return;
        }

        // The dialog's choices are written back to the drawing before line selection, so they stay
        // even if selection is cancelled.
        WriteMultiSketchPlanRecord(document, result);

        IReadOnlyList<ScPolyline>? selectedBoundaryLines = null;
        // The process mode is compared to the selected-mode text ignoring case; any other mode
        // leaves selectedBoundaryLines null.
        if (result.ProcessMode.Equals(StringTable.MainWindowCommandCreateSketchPlansProcessSelected(), StringComparison.OrdinalIgnoreCase))
        {
            // A null pick, including an empty selection, ends the command without generating.
            selectedBoundaryLines = await PickAutomapLinesForSketchPlanAsync();
            if (selectedBoundaryLines is null)
            {
                CommandLineService.Record(StringTable.MainWindowCommandCreateSketchPlansNoLinesCancelled());
                RefreshViewState();
                commandCompleted?.Invoke();
                return;
            }
        }

        CommandLineService.Record(StringTable.MainWindowCommandCreateSketchPlansGenerating());

        // Saved sketch-plan paths are reported back through RecordSavedSketchPlanPath as the
        // builder writes them.
        MultiSketchPlanGenerationResult generationResult = await sketchPlanBuilder.GenerateAsync(
            document.Engine,
            document.NodSidecarData,
            result,
            document.FilePath,
            RecordSavedSketchPlanPath,
            selectedBoundaryLines);

        // The builder's message is recorded whether generation succeeded or failed.
        CommandLineService.Record(generationResult.Message);

        if (generationResult.Success)
        {
            CommandLineService.Record(string.Concat(StringTable.MainWindowCommandCreateSketchPlansOutputFolder(), generationResult.OutputFolder));

            // Opening the output folder is optional and its outcome is only recorded, not shown.
            if (result.OpenFolderAfterProcessing)
            {
                FileExplorerLaunchResult openFolder = await fileExplorerLauncher.OpenFolderAsync(generationResult.OutputFolder);
                CommandLineService.Record(openFolder.Message);
            }

            // The completion dialog lists the output files and uses OpenExportOutputFilesAsync
            // when the user asks to open them.
            await ShowExportCompletionDialogAsync(
                new ExportCompletionOptions(
                    StringTable.MainWindowCommandCreateSketchPlansTitle(),
                    $"{StringTable.GeneratedPrefix()}{generationResult.GeneratedCount}{StringTable.MainWindowCommandCreateSketchPlansGeneratedSketchPlans()}",
                    generationResult.OutputFolder,
                    generationResult.OutputFiles,
                    OpenExportOutputFilesAsync,
                    true));
        }
        else if (generationResult.FailedCount > 0)
        {
            // A failed run with at least one failure records generated and failed counts; a
            // failure with zero failed items leaves only the builder's message.
            CommandLineService.Record($"{StringTable.MainWindowCommandCreateSketchPlansGeneratedWithIssues()}{generationResult.GeneratedCount}{StringTable.LookupString24082()}{generationResult.FailedCount}{StringTable.MessageSuffix()}");
        }

        // The view state is refreshed whether generation succeeded or not.
        RefreshViewState();
        commandCompleted?.Invoke();
    }
}
