/*
 * Drives several dialog-based commands of the main window: temporary segment labelling, sideshot
 * encoding, solar observation, the standalone license dialog and a one-time startup license
 * reminder check. Each flow records progress on CommandLineService, reads dialog results, and
 * either starts a CAD command through cadInputController or changes the active document directly.
 * When a flow ends, it calls RefreshViewState and fires the commandCompleted and redrawRequested
 * callbacks. Some flows raise commandCompleted only on their cancel or failure branches and leave
 * it to other code otherwise. The reminder check is guarded by the isDirty flag, so its body runs
 * at most once per instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.CAD.Tools;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Rendering;
using GalriNor.App.Services;
using GalriNor.App.Services.Survey;
using GalriNor.App.Views;

namespace GalriNor.App.ViewModels;
public sealed partial class MainWindowViewModel : ViewModelBase
{
        /// <summary>
        /// Waits until the started labelling command itself finishes. A TaskCompletionSource is
        /// completed from the command's Completed event, and the method awaits it. If the command
        /// never raises Completed, this task never completes.
        /// </summary>
        private async Task RunTemporarySegmentLabelerAsync()
        {
            // With no open documents, a message is recorded and completion is signalled without
            // showing the dialog.
            if (documentService.OpenDocuments.Count == 0)
            {
                CommandLineService.Record(global::Localization.StringTable.FKn());
                commandCompleted?.Invoke();
                return;
            }

            var dialogViewModel = new SegmentLabelerDialogViewModel(ShowMessageAsync);
            var dialogResult = await ShowSegmentLabelerDialogAsync(dialogViewModel);

            // A null dialog result is treated as a cancel.
            if (dialogResult == null)
            {
                CommandLineService.Record(global::Localization.StringTable.FKO());
                commandCompleted?.Invoke();
                return;
            }

            // TrySetResult is used in the handler, so a second Completed raise is ignored instead
            // of throwing.
            var completion = new TaskCompletionSource();

            var command = new TemporarySegmentLabelCommand(
                Engine,
                CommandLineService,
                dialogResult.LabelText);

            void Command_Completed(object? sender, EventArgs e) => completion.TrySetResult();

            command.Completed += Command_Completed;

            cadInputController.StartCommand(command, global::Collections.CadToolKind.Group2, false);

            RefreshViewState();
            // commandCompleted fires while the labelling command is still running, before the
            // await below, so listeners learn that the dialog step finished, not the command.
            commandCompleted?.Invoke();

            await completion.Task;

            // The handler is detached only after completion, so it stays attached for the
            // command's whole run.
            command.Completed -= Command_Completed;
        }
        /// <summary>
        /// Same checks and dialog as RunTemporarySegmentLabelerAsync, but it returns as soon as the
        /// command starts. It neither subscribes to Completed nor awaits the command.
        /// </summary>
        private async Task StartTemporarySegmentLabelerAsync()
        {
            if (documentService.OpenDocuments.Count == 0)
            {
                CommandLineService.Record(global::Localization.StringTable.FKn());
                commandCompleted?.Invoke();
                return;
            }

            var dialogViewModel = new SegmentLabelerDialogViewModel(ShowMessageAsync);
            var dialogResult = await ShowSegmentLabelerDialogAsync(dialogViewModel);

            if (dialogResult == null)
            {
                CommandLineService.Record(global::Localization.StringTable.FKO());
                commandCompleted?.Invoke();
                return;
            }

            cadInputController.StartCommand(
                new TemporarySegmentLabelCommand(
                    Engine,
                    CommandLineService,
                    dialogResult.LabelText),
                global::Collections.CadToolKind.Group2,
                false);

            RefreshViewState();
            commandCompleted?.Invoke();
        }
        private async Task RunSideshotEncoderAsync()
        {
            CommandLineService.Record(global::Localization.StringTable.FKo());

            if (documentService.OpenDocuments.Count == 0)
            {
                CommandLineService.Record(global::Localization.StringTable.FKP());
                commandCompleted?.Invoke();
                return;
            }

            // Passing null opens the first dialog with no prefilled request.
            await RunSideshotEncoderAsync(null);
        }

        /// <summary>
        /// Shows the encoder dialog repeatedly. A failed draw reopens it with the same request, and
        /// a successful draw reopens it empty. The loop ends only on cancel, close, null, or a
        /// hand-off to station picking.
        /// </summary>
        private async Task RunSideshotEncoderAsync(SideshotEncoderRequest? initialRequest)
        {
            // The document and its precision setting are read once, so every iteration draws into
            // the same document.
            var activeDocument = documentService.ActiveDocument;
            var labelTypeCount =
                global::App.LotAdjustment.SideshotEncoder.ReadPrecisionSetting(activeDocument.NodSidecarData);

            SideshotEncoderRequest? retryableRequest = initialRequest;

            while (true)
            {
                var dialogViewModel = new SideshotEncoderDialogViewModel(
                    labelTypeCount,
                    retryableRequest);

                // Each pass builds a fresh dialog view model seeded with retryableRequest.
                var dialogResult = await ShowSideshotEncoderDialogAsync(dialogViewModel);

                if (dialogResult == null ||
                    dialogResult.Action is SideshotEncoderDialogAction.Cancel or SideshotEncoderDialogAction.Close)
                {
                    CommandLineService.Record(global::Localization.StringTable.FKp());
                    commandCompleted?.Invoke();
                    break;
                }

                if (dialogResult.Action is SideshotEncoderDialogAction.InsertLabelType or SideshotEncoderDialogAction.PickStation)
                {
                    // Station picking takes over with the current request. commandCompleted is not
                    // invoked on this branch.
                    StartSideshotStationPick(dialogResult.Request);
                    break;
                }

                var result =
                    new global::App.LotAdjustment.SideshotEncoder().DrawSideshots(
                        Engine,
                        activeDocument.NodSidecarData,
                        dialogResult.Request);

                // On failure the message is recorded and the request is kept, so the user can
                // correct it and retry without re-entering everything.
                if (!result.Success)
                {
                    CommandLineService.Record(result.Message);
                    retryableRequest = dialogResult.Request;
                    continue;
                }

                WriteSideshotRecord(
                    activeDocument,
                    dialogResult.Request,
                    result);

                CommandLineService.Record(
                    result.Message);

                // The skipped count is placed between two localized strings; for example, 3
                // skipped rows give prefix + "3" + suffix.
                if (result.SkippedRowCount > 0)
                {
                    CommandLineService.Record(
                        global::Localization.StringTable.cEr() +
                        result.SkippedRowCount +
                        global::Localization.StringTable.FKQ());
                }

                RefreshViewState();
                redrawRequested?.Invoke();
                commandCompleted?.Invoke();
                // Cleared after success so the next dialog opens without the previous request.
                retryableRequest = null;
            }
        }
        private async Task ResetAndShowLicenseAsync()
        {
            // isLoading is cleared before the license dialog flow in ClearSelectionAsync starts.
            isLoading = false;
            await ClearSelectionAsync();
        }
        private async Task RunSolarObservationAsync()
        {
            // Gathers the string values stored under one key in the document's sidecar data.
            var trialResults =
                global::Subdivision.SidecarStore.CollectStringValues(
                    documentService.ActiveDocument.NodSidecarData,
                    global::Localization.StringTable.EiP());

            // The cast picks the dictionary overload of SessionFromValues for the collected sidecar
            // values.
            var trialSessions =
                solarSessionService.SessionFromValues(
                    (IReadOnlyDictionary<string, string>)trialResults);

            var solarDialog =
                new SolarObservationDialogViewModel(
                    solarSessionService,
                    trialSessions,
                    SaveSolarObservationSessionAsync,
                    PickSaveSolarObservationFileAsync,
                    PickImportSolarObservationFileAsync,
                    ShowDmsDecimalConverterAsync,
                    ShowTextViewerAsync,
                    ShowMessageAsync);

            var saved =
                await ShowSolarObservationDialogAsync(
                    solarDialog);

            // Only the unsaved path records a message and fires commandCompleted here.
            if (!saved)
            {
                CommandLineService.Record(
                    global::Localization.StringTable.FKq());

                commandCompleted?.Invoke();
            }
        }
        /// <summary>
        /// Records a message, shows the license dialog, and refreshes exportWorker after the dialog
        /// closes. It then logs and updates the status text. ClearSelectionAsync follows the same
        /// sequence with different strings.
        /// </summary>
        private async Task ExportAsync()
        {
            CommandLineService.Record(global::Localization.StringTable.FKR());

            await ShowStandaloneLicenseDialogAsync(
                new StandaloneLicenseDialogViewModel(
                    printer));

            await exportWorker.RefreshAsync();

            global::CloudSync2.AppLogger.WriteLog(
                global::Localization.StringTable.FKr());

            StatusText =
                global::Localization.StringTable.FeC();

            RefreshViewState();
        }
        private async Task ClearSelectionAsync()
        {
            CommandLineService.Record(global::Localization.StringTable.FKS());

            await ShowStandaloneLicenseDialogAsync(
                new StandaloneLicenseDialogViewModel(
                    printer));

            await exportWorker.RefreshAsync();

            global::CloudSync2.AppLogger.WriteLog(
                global::Localization.StringTable.FKs());

            StatusText =
                global::Localization.StringTable.FeC();

            RefreshViewState();
        }
        /// <summary>
        /// Runs the startup license check once per instance. isDirty is set before the first await,
        /// so repeated or overlapping calls return at once. The flag is never cleared here, even
        /// after an exception.
        /// </summary>
        internal async Task CheckLicenseReminderAsync()
        {
            if (isDirty)
            {
                return;
            }

            isDirty = true;

            try
            {
                // exportWorker is initialized before the report check, so IsActivated below
                // queries an initialized worker.
                await exportWorker.InitializeAsync(CancellationToken.None);

                await reportWorker.RunStartupCheckAsync();

                // If a reminder was already shown this session, the command line is reset and the
                // view refreshed, and the check stops.
                if (reportWorker.HasShownReminderThisAppSession)
                {
                    global::CloudSync2.AppLogger.WriteLog(
                        global::Localization.StringTable.FKT());
                    CommandLineService.Reset();
                    RefreshViewState();
                    return;
                }

                // When not activated, the check only logs and leaves the status text and view
                // untouched.
                if (!exportWorker.IsActivated())
                {
                    global::CloudSync2.AppLogger.WriteLog(
                        global::Localization.StringTable.FKt());
                    return;
                }

                var status =
                    global::Localization.StringTable.FKU();

                StatusText =
                    status;
                CommandLineService.Record(
                    global::Localization.StringTable.FKu());
                CommandLineService.Record(
                    global::Localization.StringTable.FeE());
                // The command line is reset after the two records, and then ExportAsync shows the
                // license dialog.
                CommandLineService.Reset();

                await ExportAsync();
            }
            catch (Exception ex)
            {
                // Any exception from initialization, the startup check or ExportAsync lands here.
                // Its message goes to the status text and, after a localized prefix, to the
                // command line.
                StatusText =
                    ex.Message;

                CommandLineService.Record(
                    global::Localization.StringTable.FKV() +
                    ex.Message);

                CommandLineService.Reset();

                RefreshViewState();
            }
        }
    }
