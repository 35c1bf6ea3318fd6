/*
 * Command handlers on the main window view model that start from the command line, show a dialog,
 * apply what it returns to the active document or to Engine, and log each step through
 * CommandLineService.Record. Most of them finish by invoking commandCompleted. The two narrative
 * handlers collect string values from the active document's NodSidecarData, write them back, show
 * them in a dialog and then export a report through palette.Export. The other handlers change and
 * persist object snap settings, open a workflow dialog wired to many other handlers, import
 * orthophotos, build a parcel polyline from a point file, and open a parcel database dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Controls;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Rendering;
using GalriNor.App.Services;
using GalriNor.App.Services.Survey;
using Alignment;
using Localization;
using ParcelImport;
using Subdivision;
namespace GalriNor.App.ViewModels
{
        public sealed partial class MainWindowViewModel : ViewModelBase
        {
        /// <summary>
        /// Builds one dictionary from two sidecar collections plus two fixed entries, persists it,
        /// lets the user edit a request in a dialog, then writes the narrative and exports a
        /// report, logging each outcome.
        /// </summary>
        private async Task RunNarrativeTdComplexConformanceAsync()
        {
            CommandLineService.Record(StringTable.FJO());
            // With no open documents the command records a message and completes without reading
            // ActiveDocument or touching any sidecar data.
            if (documentService.OpenDocuments.Count == 0)
            {
                CommandLineService.Record(StringTable.FJo());
                commandCompleted?.Invoke();
            }
            else
            {
                CadOpenDocument activeDocument = documentService.ActiveDocument;
                Dictionary<string, string> dictionary2 = SidecarStore.CollectStringValues(activeDocument.NodSidecarData, StringTable.axl());
                // Values collected under aYz overwrite those collected under axl. For example, if
                // both collections hold key K, with "a" under axl and "b" under aYz, the
                // dictionary ends with K = "b".
                foreach (KeyValuePair<string, string> item in SidecarStore.CollectStringValues(activeDocument.NodSidecarData, StringTable.aYz()))
                {
                    dictionary2[item.Key] = item.Value;
                }
                // The apP entry is forced on every run, replacing any collected value, while the
                // Xl entry is only filled in when neither collection supplied one.
                dictionary2[StringTable.apP()] = StringTable.WI();
                if (!dictionary2.ContainsKey(StringTable.Xl()))
                {
                    dictionary2[StringTable.Xl()] = StringTable.bgU();
                }
                // The merged dictionary is written back before the dialog opens, so the forced and
                // defaulted entries stay in the sidecar even if the user cancels.
                SignatoryStore.WriteSidecarValues(
                    activeDocument.NodSidecarData,
                    dictionary2,
                    true,
                    null);
                // Unlike the plain narrative command, this dialog also receives the labels
                // returned by ListPolylineLabels.
                NarrativeTdComplexConformanceDialogViewModel dialogViewModel = new NarrativeTdComplexConformanceDialogViewModel(dictionary2, ListPolylineLabels());
                NarrativeTechnicalDescriptionDialogResult narrativeTechnicalDescriptionDialogResult = await ShowNarrativeTdComplexConformanceDialogAsync(dialogViewModel).ConfigureAwait(continueOnCapturedContext: true);
                // A null result is handled the same as an explicit Cancel: both record FJP,
                // complete the command and skip writing and exporting.
                if (narrativeTechnicalDescriptionDialogResult == null || narrativeTechnicalDescriptionDialogResult.Action == NarrativeTechnicalDescriptionDialogAction.Cancel)
                {
                    CommandLineService.Record(StringTable.FJP());
                    commandCompleted?.Invoke();
                }
                else
                {
                    // The narrative is written into the document before the export runs. The
                    // export call passes aYz for both of its key arguments and an empty string as
                    // its last argument, whereas the plain command passes axl twice and cTA.
                    WriteConformanceNarrative(activeDocument, narrativeTechnicalDescriptionDialogResult.Request);
                    NarrativeTechnicalDescriptionExportResult narrativeTechnicalDescriptionExportResult = palette.Export(Engine, activeDocument.NodSidecarData, narrativeTechnicalDescriptionDialogResult.Request, BuildReportFilePath(activeDocument, StringTable.FJp()), StringTable.aYz(), StringTable.aYz(), string.Empty);
                    CommandLineService.Record(StringTable.FJQ());
                    // A null AdapterMessages list falls back to an empty array, so the loop simply
                    // records nothing.
                    foreach (string adapterMessage in narrativeTechnicalDescriptionExportResult.AdapterMessages ?? Array.Empty<string>())
                    {
                        CommandLineService.Record(adapterMessage);
                    }
                    CommandLineService.Record(narrativeTechnicalDescriptionExportResult.Message);
                    // The completion dialog opens only when the export succeeded and returned a
                    // non-blank path. A successful export with a blank path takes the else branch.
                    if (narrativeTechnicalDescriptionExportResult.Success && !string.IsNullOrWhiteSpace(narrativeTechnicalDescriptionExportResult.OutputPath))
                    {
                        CommandLineService.Record(StringTable.FJq() + narrativeTechnicalDescriptionExportResult.OutputPath);
                        await ShowReportCompletionAsync(StringTable.BEO(), narrativeTechnicalDescriptionExportResult.OutputPath, StringTable.FJR(), null).ConfigureAwait(continueOnCapturedContext: true);
                    }
                    else
                    {
                        CommandLineService.Record(StringTable.FJr());
                    }
                    // The view is refreshed and the command completed after either export outcome.
                    RefreshViewState();
                    commandCompleted?.Invoke();
                }
            }
        }

        /// <summary>
        /// Simpler version of the conformance command. It reads only the axl collection, adds no
        /// forced entries, passes no polyline labels and does not record adapter messages.
        /// </summary>
        private async Task RunNarrativeTechnicalDescriptionAsync()
        {
            CommandLineService.Record(StringTable.FJS());
            if (documentService.OpenDocuments.Count == 0)
            {
                CommandLineService.Record(StringTable.FJs());
                commandCompleted?.Invoke();
            }
            else
            {
                CadOpenDocument activeDocument = documentService.ActiveDocument;
                Dictionary<string, string> dictionary = SidecarStore.CollectStringValues(
                    activeDocument.NodSidecarData,
                    StringTable.axl());
                // The collected values are written back unchanged before the dialog opens, on both
                // the accept and the cancel path.
                SignatoryStore.WriteSidecarValues(
                    activeDocument.NodSidecarData,
                    dictionary,
                    true,
                    null);
                NarrativeTechnicalDescriptionDialogViewModel dialogViewModel = new NarrativeTechnicalDescriptionDialogViewModel(dictionary);
                NarrativeTechnicalDescriptionDialogResult narrativeTechnicalDescriptionDialogResult = await ShowNarrativeTechnicalDescriptionDialogAsync(dialogViewModel).ConfigureAwait(continueOnCapturedContext: true);
                if (narrativeTechnicalDescriptionDialogResult == null || narrativeTechnicalDescriptionDialogResult.Action == NarrativeTechnicalDescriptionDialogAction.Cancel)
                {
                    CommandLineService.Record(StringTable.FJP());
                    commandCompleted?.Invoke();
                }
                else
                {
                    // The narrative is stored in the document first. The export then builds its
                    // report path from the same active document, using FJT as the second argument.
                    WriteNarrativeDescription(activeDocument, narrativeTechnicalDescriptionDialogResult.Request);
                    NarrativeTechnicalDescriptionExportResult narrativeTechnicalDescriptionExportResult = palette.Export(Engine, activeDocument.NodSidecarData, narrativeTechnicalDescriptionDialogResult.Request, BuildReportFilePath(activeDocument, StringTable.FJT()), StringTable.axl(), StringTable.axl(), StringTable.cTA());
                    CommandLineService.Record(StringTable.FJt());
                    CommandLineService.Record(narrativeTechnicalDescriptionExportResult.Message);
                    if (narrativeTechnicalDescriptionExportResult.Success && !string.IsNullOrWhiteSpace(narrativeTechnicalDescriptionExportResult.OutputPath))
                    {
                        CommandLineService.Record(StringTable.FJU() + narrativeTechnicalDescriptionExportResult.OutputPath);
                        await ShowReportCompletionAsync(StringTable.BEO(), narrativeTechnicalDescriptionExportResult.OutputPath, StringTable.FJR(), null).ConfigureAwait(continueOnCapturedContext: true);
                    }
                    else
                    {
                        CommandLineService.Record(StringTable.FJu());
                    }
                    RefreshViewState();
                    commandCompleted?.Invoke();
                }
            }
        }

        /// <summary>
        /// The dialog edits a clone of the engine's snap settings, so cancelling leaves
        /// Engine.OsnapSettings untouched. A null result records FJV and returns without invoking
        /// commandCompleted.
        /// </summary>
        private async Task ShowOsnapSettingsAsync()
        {
            OsnapSettings objectSnapSettings = await ShowObjectSnapSettingsDialogAsync(CloneOsnapSettings(Engine.OsnapSettings)).ConfigureAwait(continueOnCapturedContext: true);
            if (objectSnapSettings == null)
            {
                CommandLineService.Record(StringTable.FJV());
                return;
            }
            Engine.ApplyOsnapSettings(objectSnapSettings, true);
            // appSettings receives its own clone rather than the instance passed to Engine, and it
            // is saved immediately so the choice is kept across sessions.
            appSettings.ObjectSnapSettings = CloneOsnapSettings(objectSnapSettings);
            settingsStore.Save(appSettings);
            ConfigureEntityDisplay(Engine);
            // The logged mode text is read back from Engine after the new settings are applied,
            // not from the dialog's result.
            CommandLineService.Record(StringTable.FJv() + Engine.OsnapSettings.ActiveModesText);
            RefreshViewState();
            redrawRequested?.Invoke();
        }

        private async Task ShowOneProcessWorkflowAsync()
        {
            CommandLineService.Record(StringTable.FJW());
            if (documentService.OpenDocuments.Count == 0)
            {
                CommandLineService.Record(StringTable.FJw());
                commandCompleted?.Invoke();
                return;
            }
            CadOpenDocument document = documentService.ActiveDocument;
            // The callback captures the document that was active when the command started and
            // calls HasUnsavedChanges on it.
            OneProcessWorkflowDialogViewModel dialogViewModel = new OneProcessWorkflowDialogViewModel(document.NodSidecarData, delegate
            {
                document.HasUnsavedChanges();
            })
            {
                // Each workflow step the dialog offers is routed to an existing handler on this
                // view model, including RunParcelDatabaseAsync further down this file. The dialog
                // decides when each one runs.
                ActionHandlers = new OneProcessWorkflowActionHandlers
                {
                    RunTitleOcrAsync = TryRunOneProcessWorkflowTitleOcrAsync,
                    PickTitleOcrImagesAsync = PickOneProcessWorkflowTitleOcrImagesAsync,
                    PasteTitleOcrImagesAsync = PasteOneProcessWorkflowTitleOcrImagesAsync,
                    OpenTitleOcrFileAsync = OpenFileInShell,
                    SaveTitleOcrReviewedValuesAsync = SaveTitleOcr,
                    WriteTitleTdFileAsync = WriteTitleTdFileAsync,
                    DrawTitleParcelAsync = ApplyTitleTechDescAsync,
                    LoadAdjoiningFromTitleTdAsync = LoadAdjoiningTitleAsync,
                    ShowSurveyInfoAsync = EditSurveyInfoAsync,
                    ShowImportFileAsync = ImportOneProcessPointsAsync,
                    ShowPreferencesAsync = ApplyPreferencesWorkflowAsync,
                    ApplyLocationProjectionAsync = ApplyLocationProjectionWorkflowAsync,
                    ShowTiePointDatabaseAsync = OpenTiePointDatabaseAsync,
                    ShowMoreSettingsAsync = OpenMoreSettingsLauncherDialogAsync,
                    ShowPartitionAsync = RunPartitionWorkflowAsync,
                    ShowLabelParcelNoAsync = StartLabelParcelNoWorkflow,
                    ShowParcelDatabaseAsync = RunParcelDatabaseAsync,
                    ShowLotInfoAsync = RunLotInfoWorkflowAsync,
                    ShowLdcReconstructionAsync = StartLdcReconstructionAsync,
                    ShowTechDescBoundaryAsync = RunBoundaryTdWorkflowAsync,
                    ShowLabelAreaAsync = LabelAreaAsync,
                    ShowAdjustParcelAsync = RunAdjustParcelWorkflowAsync,
                    ShowAdjoiningParcelAsync = ExecuteAdjoiningParcelWorkflowAsync,
                    ShowTraverseEditorAsync = StartWorkflowAsync,
                    ShowSurveyReturnsAsync = RunSurveyReturnsWorkflowAsync
                }
            };
            // Only a result equal to true records FJx. False and null both record FJX.
            CommandLineService.Record(((await ShowOneProcessWorkflowDialogAsync(dialogViewModel).ConfigureAwait(continueOnCapturedContext: true)) == true) ? StringTable.FJx() : StringTable.FJX());
            commandCompleted?.Invoke();
        }

        /// <summary>
        /// This command does not check for open documents before reading ActiveDocument.
        /// </summary>
        private async Task ImportOrthophotosAsync()
        {
            CadOpenDocument cadOpenDocument = documentService.ActiveDocument;
            OrthophotoImportDialogViewModel vm = new OrthophotoImportDialogViewModel(orthophotoImporter, Layers, PickOrthophotoFilesAsync);
            // A false dialog result counts as a cancel, so nothing is inserted and no sidecar data
            // is written.
            if (!await ShowOrthophotoImportDialogAsync(vm).ConfigureAwait(continueOnCapturedContext: true))
            {
                CommandLineService.Record(StringTable.FJY());
                commandCompleted?.Invoke();
                return;
            }
            // The same PreparedPlacements list feeds both the image insertion and the sidecar
            // record, keeping the drawn images and the stored placement data in step.
            IReadOnlyList<ScRasterImage> readOnlyList = InsertOrthophotoImages(vm.PreparedPlacements);
            WriteOrthophotoSidecar(cadOpenDocument.NodSidecarData, vm.PreparedPlacements);
            // The engine is marked dirty and the document refreshed only after both the images and
            // the sidecar have been written.
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            // The count recorded is the number of images actually returned by InsertOrthophotoImages.
            CommandLineService.Record(StringTable.FJy() + readOnlyList.Count + StringTable.FJZ());
            RefreshViewState();
            commandCompleted?.Invoke();
        }

        private async Task ImportParcelCsvAsync()
        {
            CommandLineService.Record(StringTable.FJz());
            CommandLineService.Record(StringTable.BJR());
            string text = await PickParcelCsvFileAsync().ConfigureAwait(continueOnCapturedContext: true);
            // A null or blank path from the picker is treated as a cancel.
            if (string.IsNullOrWhiteSpace(text))
            {
                CommandLineService.Record(StringTable.FjA());
                commandCompleted?.Invoke();
                return;
            }
            try
            {
                // Reading the file happens inside the try block, so read errors are reported by
                // the catch below rather than escaping the command.
                IReadOnlyList<ScPoint> readOnlyList = new PointFileReader().ReadPoints(text);
                CommandLineService.Record(StringTable.Fja() + readOnlyList.Count + StringTable.FjB());
                // Fewer than three points are rejected before any layer or entity is created. For
                // example, a file with 2 points records the count, then eQF, then returns.
                if (readOnlyList.Count < 3)
                {
                    CommandLineService.Record(StringTable.eQF());
                    // The early return inside try skips the commandCompleted call at the end of
                    // the method, so it is invoked here instead.
                    commandCompleted?.Invoke();
                    return;
                }
                ParcelEntityConverter converter = new ParcelEntityConverter();
                // The base layer is created through the converter before the polyline is built and
                // added.
                converter.CreateBaseLayer(Engine);
                ScPolyline polyline = converter.CreatePolyline(readOnlyList, StringTable.HH(), true);
                // The polyline is added through the undo-aware path, so a single undo removes the
                // imported parcel.
                Engine.AddEntityWithUndo(polyline);
                Engine.MarkDirty();
                documentService.RefreshActiveDocument();
                RefreshViewState();
                redrawRequested?.Invoke();
                CommandLineService.Record(StringTable.eQf());
            }
            catch (Exception ex)
            {
                CommandLineService.Record(StringTable.ENV() + ex.Message);
                await ShowMessageAsync(StringTable.Fjb(), ex.Message).ConfigureAwait(continueOnCapturedContext: true);
            }
            commandCompleted?.Invoke();
        }

        /// <summary>
        /// Passes Engine, the active document's sidecar data and callbacks for messages, CSV
        /// export, logging, fitting the viewport to a rectangle, refreshing the document and view,
        /// and asking for a save choice. FjC is recorded after the dialog closes, whatever the
        /// dialog did.
        /// </summary>
        private async Task RunParcelDatabaseAsync()
        {
            CadOpenDocument cadOpenDocument = documentService.ActiveDocument;
            await ShowParcelDatabaseDialogAsync(new ParcelDatabaseDialogViewModel(Engine, cadOpenDocument.NodSidecarData, ShowMessageAsync, ExportParcelDatabaseCsvAsync, CommandLineService.Record, new Func<SKRect, bool>(FitViewportToRect), RefreshActiveDocumentAndView, GetSaveChoiceAsync)).ConfigureAwait(continueOnCapturedContext: true);
            CommandLineService.Record(StringTable.FjC());
            commandCompleted?.Invoke();
        }
    }
}
