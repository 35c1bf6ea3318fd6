/*
 * Opens files for the main window: a chooser selection is routed by file kind to drawing opening,
 * DXF loading or import, and generated export files and recent-list entries go through the same
 * drawing-opening routine. Opening a drawing either reactivates a document that is already open or
 * loads the drawing, creates a document, copies the drawing's data into it and attaches it. If any
 * step throws, the new document is closed and the previously active one is restored. Other members
 * open the log folder, show the license dialog and run a lot-information text pick that waits for
 * the pick command to finish. Most paths end by setting StatusText, recording to the command line
 * and calling RefreshViewState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.UI;
using AppLogger = global::CloudSync2.AppLogger;
using CadToolKind = global::Collections.CadToolKind;
using StringTable = global::Localization.StringTable;
using TopoPointImporter = global::App.Validation.TopoPointImporter;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The native drawing check runs before any extension comparison, so a native drawing path is
    /// always opened as a drawing. Scale and margin are used only by the DXF branch. An unmatched
    /// extension is recorded on the command line and nothing else happens.
    /// </summary>
    private async Task TryOpenChooserSelectionAsync(string candidatePath, float scale, float margin)
    {
        // Path.GetExtension includes the leading dot and returns an empty string when there is
        // none. The comparisons below ignore case.
        var extension = Path.GetExtension(candidatePath);
        if (Platform.RecentFileList.IsNativeDrawingPath(candidatePath))
        {
            await OpenDrawingFileAsync(candidatePath);
            return;
        }

        if (extension.Equals(StringTable.bdU(), StringComparison.OrdinalIgnoreCase))
        {
            await LoadDxfFileAsync(candidatePath, null, CancellationToken.None, scale, margin);
            return;
        }

        if (extension.Equals(StringTable.bdT(), StringComparison.OrdinalIgnoreCase))
        {
            await ImportFileAsync(candidatePath);
            return;
        }

        CommandLineService.Record($"{StringTable.FEq()}{extension}{StringTable.aRH()}");
    }

    /// <summary>
    /// Reports success only when every path opened. An empty list fails, and so does a list where
    /// nothing opened. A partial open also fails, but its message carries the opened count and the
    /// list of skipped paths.
    /// </summary>
    private async Task<ExportCompletionOpenFilesResult> OpenGeneratedExportFiles(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0)
        {
            return ExportCompletionOpenFilesResult.CreateFailure(StringTable.FET());
        }

        var openedCount = 0;
        var missingPaths = new List<string>();
        foreach (var path in paths)
        {
            // Blank or nonexistent paths are skipped without attempting an open.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                missingPaths.Add(path);
                continue;
            }

            if (await OpenDrawingFileAsync(path))
            {
                openedCount++;
                continue;
            }

            // Paths that exist but fail to open are reported together with the missing ones.
            missingPaths.Add(path);
        }

        if (openedCount == 0)
        {
            return ExportCompletionOpenFilesResult.CreateFailure(StringTable.FEt());
        }

        // Runs only after at least one file opened, because each successful open has already
        // refreshed the view.
        RefreshViewState();

        if (missingPaths.Count > 0)
        {
            return ExportCompletionOpenFilesResult.CreateFailure($"{StringTable.bjj()}{openedCount}{StringTable.FEU()}{string.Join(StringTable.bjk(), missingPaths)}");
        }

        return ExportCompletionOpenFilesResult.CreateSuccess($"{StringTable.bjj()}{openedCount}{StringTable.FEu()}");
    }

    /// <summary>
    /// The log directory is created first, so both branches point at a folder that exists. In
    /// either branch the command line is reset and the view refreshed before returning.
    /// </summary>
    private async Task OpenLogFolderAsync()
    {
        CommandLineService.Record(StringTable.FEV());
        Directory.CreateDirectory(AppLogger.LogDirectory);
        if (IsUnsupportedEnvironment())
        {
            await ShowLogFolderDialogAsync(AppLogger.LogDirectory, AppLogger.DailyLogPath);
            StatusText = StringTable.FEv();
            CommandLineService.Record($"{StringTable.FEW()}{AppLogger.LogDirectory}");
            CommandLineService.Record($"{StringTable.GetString16617()}{AppLogger.DailyLogPath}");
            CommandLineService.Reset();
            RefreshViewState();
            return;
        }

        var openResult = await fileExplorerLauncher.OpenFolderAsync(AppLogger.LogDirectory);
        // The launcher's message is recorded whether or not the open succeeded. On failure, a
        // message box also shows the directory path.
        CommandLineService.Record(openResult.Message);
        if (!openResult.Succeeded)
        {
            await ShowMessageAsync(StringTable.ayU(), openResult.Message + StringTable.FEw() + AppLogger.LogDirectory);
        }

        StatusText = openResult.Succeeded ? StringTable.FEX() : StringTable.FEv();
        CommandLineService.Reset();
        RefreshViewState();
    }

    /// <summary>
    /// Returns true when an open document is reactivated or the file loads. It returns false only
    /// when loading or attaching throws. An already open path is activated and pinned without being
    /// reloaded.
    /// </summary>
    private async Task<bool> OpenDrawingFileAsync(string path)
    {
        var existingDocument = documentService.FindOpenDocument(path);
        if (existingDocument is not null)
        {
            documentService.ActivateDocument(existingDocument);
            StatusText = StringTable.FEx() + Path.GetFileName(path);
            CommandLineService.Record(StatusText);
            PinRecentFile(path);
            return true;
        }

        // The active document is captured before loading so the catch block can restore it.
        var currentDocument = documentService.ActiveDocument;
        // This is set only after OpenFromFile returns, so the catch block closes only a document
        // created here. It stays null if LoadDrawingAsync throws.
        CadOpenDocument? addedDocument = null;
        try
        {
            var drawing = await seltaNoProjectService.LoadDrawingAsync(path);

            // A blank drawing name falls back to the file name without its extension. For example,
            // a path ending in "site.dxf" gives "site".
            var drawingName = string.IsNullOrWhiteSpace(drawing.DrawingName)
                ? Path.GetFileNameWithoutExtension(path)
                : drawing.DrawingName;

            var document = documentService.OpenFromFile(path, drawingName);
            addedDocument = document;
            // The metadata entries are copied into a new dictionary, and the registered
            // applications into a new list.
            document.AppMetadata = new Dictionary<string, object>(drawing.ProjectMetadata);
            document.NodSidecarData = drawing.NodEquivalentData;
            document.RegisteredApplications = drawing.RegisteredApplications.ToList();

            seltaNoProjectService.ApplyDocument(document.Engine, drawing);
            TopoPointImporter.ShowBlockExtentsOverlay(document.Engine);
            AttachDocument(document);
            ApplySettingsToEngine();
            // Runs after the drawing and the settings are applied, so the state marked as saved is
            // the fully loaded one.
            document.MarkStateSaved();

            // Hover and selection are cleared because the attached document has changed.
            HoverEntity = null;
            SelectedEntity = null;
            StatusText = StringTable.FEY() + Path.GetFileName(path);
            CommandLineService.Record(StatusText);
            PinRecentFile(path);
            RefreshViewState();
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
            return true;
        }
        catch (Exception exception)
        {
            // Recovery closes the partially added document first, then reactivates and reattaches
            // the previous one. Tabs are then synced with the resulting document list.
            if (addedDocument is not null)
            {
                documentService.CloseDocument(addedDocument);
            }

            if (currentDocument is not null)
            {
                documentService.ActivateDocument(currentDocument);
                AttachDocument(currentDocument);
            }

            HoverEntity = null;
            SelectedEntity = null;
            StatusText = StringTable.FEy() + exception.Message;
            CommandLineService.Record(StatusText);
            SyncDocumentTabs();
            RefreshViewState();
            return false;
        }
    }

    /// <summary>
    /// Missing files and non-native entries are removed from the recent list. If
    /// OpenDrawingFileAsync returns false, the entry is kept and only that method's failure status
    /// is recorded.
    /// </summary>
    private async Task OpenRecentFileAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            RemoveRecentFile(filePath);
            StatusText = StringTable.FEZ() + filePath;
            CommandLineService.Record(StatusText);
            await ShowMessageAsync(StringTable.FEz(), StringTable.FeA() + Environment.NewLine + Environment.NewLine + filePath);
            RefreshViewState();
            return;
        }

        // Only the drawing type handled by OpenDrawingFileAsync is reopened from the list; other
        // entries are removed.
        if (!Platform.RecentFileList.IsNativeDrawingPath(filePath))
        {
            RemoveRecentFile(filePath);
            StatusText = StringTable.Fea() + filePath;
            CommandLineService.Record(StatusText);
            RefreshViewState();
            return;
        }

        if (await OpenDrawingFileAsync(filePath))
        {
            CommandLineService.Record(StringTable.FeB() + Path.GetFileName(filePath));
        }
    }

    private async Task ShowStandaloneLicenseAsync()
    {
        await ShowStandaloneLicenseDialogAsync.Invoke(new StandaloneLicenseDialogViewModel(printer, null, null, null));
        // Awaited after the dialog closes, so the refresh sees any license change made in it.
        // ConfigureAwait(true) resumes on the captured context before StatusText is set.
        await exportWorker.RefreshAsync(CancellationToken.None).ConfigureAwait(true);
        AppLogger.WriteLog(StringTable.Feb());
        StatusText = StringTable.FeC();
        RefreshViewState();
    }

    /// <summary>
    /// Carries a lot-information text pick: the picked text goes into the targeted dialog field,
    /// and the pick's end, picked or not, completes the wait.
    /// </summary>
    private sealed class LotInfoPickContext
    {
        public LotInfoTextPickTarget Target;
        public LotInfoDialogViewModel Dialog = null!;
        public TaskCompletionSource<string> Completion = null!;

        /// <summary>
        /// Any target other than LotNumber writes the Claimant field.
        /// </summary>
        public void SetTarget(string text)
        {
            if (Target == LotInfoTextPickTarget.LotNumber)
            {
                Dialog.LotNumber = text;
            }
            else
            {
                Dialog.Claimant = text;
            }
        }

        public void CompleteText(string? text)
        {
            // A null text completes with an empty string. TrySetResult ignores any completion
            // after the first.
            Completion.TrySetResult(text ?? string.Empty);
        }
    }

    /// <summary>
    /// Starts the pick command with the Text tool, passing whether the target is the lot number.
    /// The method returns only after the command calls CompleteText.
    /// </summary>
    private async Task RunLotInfoTextPickAsync(LotInfoDialogViewModel dialogViewModel, LotInfoTextPickTarget pickTarget)
    {
        var context = new LotInfoPickContext();
        context.Target = pickTarget;
        context.Dialog = dialogViewModel;
        context.Completion = new TaskCompletionSource<string>();
        cadInputController.StartCommand(
            new LotInfoTextPickCommand(
                Engine,
                CommandLineService,
                context.Target == LotInfoTextPickTarget.LotNumber,
                context.SetTarget,
                context.CompleteText),
            CadToolKind.Text,
            false);
        // The view is refreshed before the wait begins, while the pick command is active.
        RefreshViewState();
        commandCompleted?.Invoke();
        await context.Completion.Task;
    }
}
