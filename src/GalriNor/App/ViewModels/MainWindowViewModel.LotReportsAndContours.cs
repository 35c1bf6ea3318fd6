/*
 * Runs several drafting commands from the main window: line weight display settings, resetting the
 * location overlay, lot description placement, the lot info workflow, the two lot report dialogs,
 * and contour generation from a TIN surface. Each command opens a dialog, applies the result to
 * the engine or the active document's sidecar data, and writes progress to the command line. Most
 * paths end by raising commandCompleted. The lot commands read their stored settings from the
 * sidecar and pass them back into their dialogs. The lot description and lot info commands hand
 * off to an interactive CAD command and continue when its callback fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Localization;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
        private async Task SetDisplayLineWeightAsync()
        {
            GalriNor.App.Models.LineWeightSettingsResult? result = await ShowLineWeightSettingsDialogAsync(Engine.LineWeightDisplayEnabled, 
                CadLineWeight.ToDisplayString(Engine.DefaultLineWeight), LineWeightNames);
            // A null result means the dialog was dismissed, so no setting is changed.
            if (result == null) 
            {
                CommandLineService.Record(StringTable.Fik());
                return;
            }

            // The default weight is persisted and pushed to the engine only when the chosen name
            // parses. If it does not parse, the old default stays in place, but the display toggle
            // below is still applied.
            if (CadLineWeight.TryParse(result.DefaultLineWeight, out int defaultOrdinal)) 
            {
                appSettings.DefaultLineWeight = defaultOrdinal;
                settingsStore.Save(appSettings);
                Engine.SetDefaultLineWeight((float)defaultOrdinal);
            }

            Engine.SetLineWeightDisplay(result.IsDisplayEnabled);
            // Runs after both engine setters, so entity display is rebuilt from the updated
            // display flag and default weight.
            ConfigureEntityDisplay(Engine);
            // Reads the values back from the engine rather than from the dialog result. The echoed
            // default is therefore the one actually in effect, even when parsing failed.
            CommandLineService.Record(StringTable.FiL() + (Engine.LineWeightDisplayEnabled ? StringTable.anV() : StringTable.EQY()) + StringTable.Fil() + CadLineWeight.ToDisplayString(Engine.DefaultLineWeight));
            RefreshViewState();
            redrawRequested?.Invoke();
        }
        private async Task ResetLocationOverlayAsync(bool showStatus)
        {
            // The overlay is stopped before the state is cleared, so the properties below do not
            // change while it is still running.
            await LocationOverlay.StopOverlayAsync();
            // The panel stays visible while the overlay is switched off and its position cleared.
            IsLocationPanelVisible = true;
            IsLocationOverlayEnabled = false;
            LocationOverlayPosition = null;
            LocationStatusText = StringTable.cPG();
            StatusText = StringTable.cPG();
            // The same message always goes to the location and status texts; it is written to the
            // command line only when showStatus is set.
            if (showStatus) CommandLineService.Record(StringTable.cPG());
            redrawRequested?.Invoke();
            commandCompleted?.Invoke();
        }
private async Task GenerateLotDescriptionAsync()
        {
            CommandLineService.Record(StringTable.FiM());
            if (documentService.OpenDocuments.Count == 0) { CommandLineService.Record(StringTable.Fim()); commandCompleted?.Invoke(); return; }
            var activeDoc = documentService.ActiveDocument;
            // The dialog is seeded from the active document's sidecar, so values saved by an
            // earlier run appear again.
            var dialog = new LotDescriptionDialogViewModel(activeDoc.NodSidecarData);
            GalriNor.App.Models.Survey.LotDescriptionDialogResult? result = await ShowLotDescriptionDialogAsync(dialog);
            if (result == null || result.Action == GalriNor.App.Models.Survey.LotDescriptionDialogAction.Cancel) { CommandLineService.Record(StringTable.FiN()); commandCompleted?.Invoke(); return; }
            // The request is written to the document before validation, so it is kept even when
            // validation then rejects it.
            WriteLotDescriptionRecord(activeDoc, result.Request);
            CommandLineService.Record(StringTable.Fin());
            var validation = lotDescriptionService.Validate(activeDoc.Engine, result.Request);
            if (!validation.IsValid) { CommandLineService.Record(validation.Message); commandCompleted?.Invoke(); return; }
            // When the sidecar already holds a placed lot description, the point pick moves it
            // instead of placing a new one.
            bool showCoords = HasLotDescriptionInsertionPoint(activeDoc.NodSidecarData);

            // On this path commandCompleted is not raised here. The method returns once the
            // insertion point command has started.
            CommandManager.StartCommand(
                new LotDescriptionInsertionPointCommand(
                    CommandLineService,
                    showCoords,
                    point => Dispatcher.UIThread.Post(() => _ = RunLotDescriptionAsync(activeDoc, result.Request, point))),
                global::Collections.CadToolKind.Deprecated,
                false);
            RefreshViewState();
        }

        /// <summary>
        /// True when a lot description was placed before, so the insertion point moves it instead
        /// of placing a new one.
        /// </summary>
        private static bool HasLotDescriptionInsertionPoint(CadNodSidecarData sidecar)
            => global::Subdivision.SidecarStore.CollectStringValues(sidecar, global::Boundary.AppGlobals.LOT_DESCRIPTION_LAYER)
                .ContainsKey(global::Boundary.AppGlobals.KEY_INSERTION_X);
private async Task ShowLotInfoWorkflowAsync(OneProcessWorkflowLotInfoState? restoredState)
        {
            CommandLineService.Record(StringTable.eqT());
            if (documentService.OpenDocuments.Count == 0) { CommandLineService.Record(StringTable.FiO()); commandCompleted?.Invoke(); return; }

            // One dialog instance is reused on every pass of the loop below. Values the user
            // entered survive each text pick or rejected submission.
            var dialog = new LotInfoDialogViewModel(documentService.ActiveDocument.NodSidecarData);
            if (restoredState != null)
                ApplyLotInfoStateToDialog(dialog, restoredState);

        // The loop ends only when the dialog returns null. After each finished parcel command the
        // dialog opens again for the next lot.
        while (true)
        {
            LotInfoDialogResult? result = await ShowLotInfoDialogAsync(dialog);
            if (result == null) { CommandLineService.Record(StringTable.Fio()); commandCompleted?.Invoke(); return; }

            // A text pick fills a field from the drawing and then reopens the dialog without
            // starting a command.
            if (result.Action == LotInfoDialogAction.PickText && result.TextPickTarget != null)
            {
                await RunLotInfoTextPickAsync(dialog, result.TextPickTarget.Value);
                continue;
            }

            // A blank parcel class is rejected and the dialog is shown again, keeping the other
            // entries.
            if (string.IsNullOrWhiteSpace(result.ParcelClass))
            {
                CommandLineService.Record(StringTable.FiP());
                continue;
            }

            // A null or blank method falls back to a fixed default. The comparison below is then
            // false, because a blank string or null differs from the default, and the substitution
            // is reported.
            string selectedMethod = string.IsNullOrWhiteSpace(result.Method) ? StringTable.aps() : result.Method;
            if (!string.Equals(selectedMethod, result.Method, StringComparison.Ordinal))
            {
                CommandLineService.Record(StringTable.Fip());
            }

            var options = new GalriNor.App.Services.Parcel.LotInfoCommandOptions(
                result.Procedure,
                result.ParcelClass,
                selectedMethod,
                result.LotNumber,
                result.Claimant,
                result.AddCornerNumberLabel,
                result.IsOutsideLabel,
                StringTable.Bqh());

            CommandLineService.Record(StringTable.FiQ() + result.Procedure + StringTable.Fiq() + result.ParcelClass + StringTable.FiR() + selectedMethod + StringTable.aRH());

            // RunContinuationsAsynchronously keeps the rest of this loop from running inline
            // inside the command's completion callback. It resumes later instead.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var lotInfoCommand = new ParcelDefinitionCommand(
                Engine,
                CommandLineService,
                false,
                documentService.ActiveDocument.NodSidecarData,
                options,
                () => completion.TrySetResult(),
                false);

            cadInputController.StartCommand(
                lotInfoCommand,
                global::Collections.CadToolKind.Text,
                false);

            RefreshViewState();
            // Raised before the wait, so the shell treats the dialog step as finished while the
            // parcel command takes input.
            commandCompleted?.Invoke();

            // Waits until the parcel command calls its completion callback. Only then is the view
            // refreshed and the dialog reopened.
            await completion.Task;
            RefreshViewState();
        }
    }
private async Task GenerateLotReportAsync()
        {
            CommandLineService.Record(StringTable.Fir());

            if (documentService.OpenDocuments.Count == 0)
            {
                CommandLineService.Record(StringTable.FiS());
                commandCompleted?.Invoke();
                return;
            }

            GalriNor.App.CAD.Services.CadOpenDocument activeDocument = documentService.ActiveDocument;
            // Report settings are read from one sidecar section as string pairs. The same
            // dictionary is handed to the dialog below.
            Dictionary<string, string> reportSettings = global::Subdivision.SidecarStore.CollectStringValues(activeDocument.NodSidecarData, StringTable.pl());
            // The configured output path is echoed only when it is present, not blank, and not
            // equal, trimmed and ignoring case, to one reserved value.
            if (reportSettings.TryGetValue(StringTable.CAP(), out string? configuredOutputPath) &&
                !string.IsNullOrWhiteSpace(configuredOutputPath) &&
                !configuredOutputPath.Trim().Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase))
            {
                CommandLineService.Record(StringTable.ECV() + configuredOutputPath + StringTable.aRH());
            }

            CommandLineService.Record(StringTable.Fis());
            CommandLineService.Record(StringTable.FiT());

            var dialog = new LotReportComplexDialogViewModel(
                Engine,
                reportSettings,
                CommandLineService.Record,
                activeDocument.NodSidecarData,
                NotifyThenReset,
                activeDocument.DrawingName,
                activeDocument.FilePath ?? activeDocument.BridgeSourceFilePath);

            await ShowLotReportComplexDialogAsync(dialog);

            // Runs whatever the dialog outcome was, because the dialog returns no result here.
            CommandLineService.Record(StringTable.Fit());
            RefreshViewState();
            commandCompleted?.Invoke();
        }
private async Task GenerateLotReportResultantAsync()
        {
            CommandLineService.Record(StringTable.FiU());

            if (documentService.OpenDocuments.Count == 0)
            {
                CommandLineService.Record(StringTable.Fiu());
                commandCompleted?.Invoke();
                return;
            }

            GalriNor.App.CAD.Services.CadOpenDocument activeDocument = documentService.ActiveDocument;
            Dictionary<string, string> reportSettings = global::Subdivision.SidecarStore.CollectStringValues(activeDocument.NodSidecarData, StringTable.pl());
            if (reportSettings.TryGetValue(StringTable.CAP(), out string? configuredOutputPath) &&
                !string.IsNullOrWhiteSpace(configuredOutputPath) &&
                !configuredOutputPath.Trim().Equals(StringTable.WI(), StringComparison.OrdinalIgnoreCase))
            {
                CommandLineService.Record(StringTable.ECZ() + configuredOutputPath + StringTable.aRH());
            }

            CommandLineService.Record(StringTable.FiV());
            CommandLineService.Record(StringTable.Fiv());

            // Mirrors the lot report command, but its dialog gets a callback that redraws and
            // refreshes the active document, and it gets no drawing name.
            var dialog = new LotReportComplexResultantViewerDialogViewModel(
                Engine,
                reportSettings,
                CommandLineService.Record,
                activeDocument.NodSidecarData,
                RedrawAndRefreshActiveDocument,
                activeDocument.FilePath ?? activeDocument.BridgeSourceFilePath);

            await ShowLotReportComplexResultantDialogAsync(dialog);

            CommandLineService.Record(StringTable.Fit());
            RefreshViewState();
            commandCompleted?.Invoke();
        }
private async Task GenerateContoursAsync()
        {
            CommandLineService.Record(StringTable.FiW());
            // Stored contour settings come from the active document's sidecar, so the dialog opens
            // with the last saved options.
            Dictionary<string, string> storedSettings = global::Subdivision.SidecarStore.CollectStringValues(documentService.ActiveDocument.NodSidecarData, StringTable.Ein());
            ContourOptionsDialogViewModel dialog = new ContourOptionsDialogViewModel(Engine, storedSettings)
            {
                ShowAciColorSelectorAsync = SelectContourColorAsync
            };
            ContourOptionsDialogResult? result = await ShowContourOptionsDialogAsync(dialog);
            if (result == null)
            {
                CommandLineService.Record(StringTable.Fiw());
                commandCompleted?.Invoke();
                return;
            }

            // Surfaces are matched by name ignoring case, and the first match wins. For example, a
            // request for "existing" would select a surface named "EXISTING".
            ScTinSurface? surface = Engine.Entities.OfType<ScTinSurface>().FirstOrDefault(s => string.Equals(s.Surface.Name, result.TinName, StringComparison.OrdinalIgnoreCase));
            if (surface == null)
            {
                CommandLineService.Record(StringTable.FiX() + result.TinName + StringTable.blZ());
                commandCompleted?.Invoke();
                return;
            }

            try
            {
                var request = new GalriNor.App.Services.Terrain.ContourGenerationOptions
                {
                    MinorInterval = result.Options.MinorInterval,
                    MajorInterval = result.Options.MajorInterval,
                    MinorLayerName = result.Options.MinorLayer,
                    MajorLayerName = result.Options.MajorLayer,
                    MinorLabelLayerName = result.Options.MinorLabelLayer,
                    MajorLabelLayerName = result.Options.MajorLabelLayer,
                    MinorColorIndex = result.Options.MinorColorIndex,
                    MajorColorIndex = result.Options.MajorColorIndex,
                    SmoothContours = result.Options.SmoothContours,
                    SmoothingLevel = result.Options.SmoothingLevel,
                    IncludeLabels = result.Options.LabelMajorContours || result.Options.LabelMinorContours,
                    EraseExisting = result.Options.EraseExisting,
                    EraseExistingLabels = result.Options.EraseExistingLabels,
                    LabelMajorContours = result.Options.LabelMajorContours,
                    LabelMajorOutside = result.Options.LabelMajorOutside,
                    LabelMajorInside = result.Options.LabelMajorInside,
                    MajorLabelInterval = result.Options.MajorLabelInterval,
                    LabelMajorBothEnds = result.Options.LabelMajorBothEnds,
                    LabelMinorContours = result.Options.LabelMinorContours,
                    LabelMinorOutside = result.Options.LabelMinorOutside,
                    LabelMinorInside = result.Options.LabelMinorInside,
                    MinorLabelInterval = result.Options.MinorLabelInterval,
                    LabelMinorBothEnds = result.Options.LabelMinorBothEnds,
                    LabelTextStyle = result.Options.LabelTextStyle,
                    LabelTextHeight = result.Options.LabelTextHeight
                };

                GalriNor.App.Services.Terrain.ContourWorkflowResult output =
                    new GalriNor.App.Services.Terrain.ContourWorkflowService().Generate(Engine, surface, request);
                // Options are saved only after Generate returns without throwing. A failed run
                // leaves the previously stored settings in place.
                SaveContourOptionsState(result.Options);
                // Erase counts are reported only when something was actually erased.
                if (output.ErasedContourCount > 0)
                    CommandLineService.Record(string.Concat(StringTable.cLv(), output.ErasedContourCount, StringTable.Fix()));
                if (output.ErasedLabelCount > 0)
                    CommandLineService.Record(string.Concat(StringTable.cLv(), output.ErasedLabelCount, StringTable.FiY()));
                CommandLineService.Record(StringTable.Fiy());
                CommandLineService.Record(string.Concat(StringTable.bNg(), surface.Surface.Name));
                CommandLineService.Record(string.Concat(StringTable.FiZ(), output.MajorContourCount));
                CommandLineService.Record(string.Concat(StringTable.Fiz(), output.MinorContourCount));
                if (output.LabelCount > 0)
                    CommandLineService.Record(string.Concat(StringTable.FJA(), output.LabelCount));
                // The active document is refreshed before the view state and redraw, so both pick
                // up the new contour entities.
                documentService.RefreshActiveDocument();
                RefreshViewState();
                redrawRequested?.Invoke();
            }
            catch (Exception ex)
            {
                // Any failure in building the request, generating contours, or saving options is
                // reported by its message alone. The method then falls through to raise
                // commandCompleted.
                CommandLineService.Record(string.Concat(StringTable.FJa(), ex.Message));
            }
            commandCompleted?.Invoke();
        }
}
