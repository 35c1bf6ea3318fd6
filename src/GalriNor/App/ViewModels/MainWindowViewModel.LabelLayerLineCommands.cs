/*
 * Implements the main window's labelling, layer and line-style commands, each of which runs the
 * same way: check for an open document, show a dialog, read settings from the active document's
 * sidecar data, then either act at once or hand an interactive command to the CAD input
 * controller. Progress, cancellations and results are written to the command line. Commands end by
 * refreshing view state, and most also request a redraw and raise commandCompleted. Cancelling is
 * signalled by a null dialog result, a Cancel action, or a blank selection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Holds the corner-number options chosen in the dialog and tells which polylines are parcel
    /// boundaries under them: closed, at least three vertices, on the parcel layer (case ignored).
    /// </summary>
    private sealed class ClosedParcelPolylineFilter
    {
        /// <summary>
        /// Set from the dialog result before IsParcelPolyline runs; until then it is null, and
        /// calling the filter would fail when it reads ParcelLayerName.
        /// </summary>
        public global::GalriNor.App.Models.LabelCornerNosOptions Options = null!;

        public bool IsParcelPolyline(global::GalriNor.App.CAD.Entities.ScPolyline polyline)
        {
            // All three tests must pass: a closed four-vertex polyline on the parcel layer written
            // in a different case matches, while an open polyline or a closed two-vertex one does
            // not.
            return polyline.IsClosed &&
                polyline.Vertices.Count >= 3 &&
                polyline.LayerName.Equals(Options.ParcelLayerName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Labels corner numbers either through an interactive selection command or at once on every
    /// parcel boundary in the drawing, depending on the dialog's LabelOnlySelectedObjects option.
    /// </summary>
    private async Task LabelCornerNosAsync()
    {
        ClosedParcelPolylineFilter filter = new ClosedParcelPolylineFilter();
        this.CommandLineService.Record(global::Localization.StringTable.LabelCornerNosHeader());
        // Without an open document there is no sidecar data or active document to use, so the
        // command stops here after reporting it.
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(global::Localization.StringTable.LabelCornerNosNoDocument());
            // commandCompleted is raised on every exit path of this method so the caller can move
            // on whether the command ran or not.
            this.commandCompleted?.Invoke();
            return;
        }
        LabelCornerNosDialogViewModel labelCornerNosDialogViewModel = new LabelCornerNosDialogViewModel();
        Models.LabelCornerNosDialogResult labelCornerNosDialogResult = await this.ShowLabelCornerNosDialogAsync.Invoke(labelCornerNosDialogViewModel);
        // A null dialog result means the user cancelled; nothing is changed.
        if (labelCornerNosDialogResult == null)
        {
            this.CommandLineService.Record(global::Localization.StringTable.LabelCornerNosCancelled());
            this.commandCompleted?.Invoke();
            return;
        }
        filter.Options = labelCornerNosDialogResult.Options;
        global::GalriNor.App.CAD.Services.CadOpenDocument cadOpenDocument = this.documentService.ActiveDocument;
        // In selection mode the labels are made later by LabelCornerNosSelectionCommand as the
        // user picks objects, so no count is reported and no redraw is requested here.
        if (filter.Options.LabelOnlySelectedObjects)
        {
            this.cadInputController.StartCommand(new global::GalriNor.App.CAD.Commands.LabelCornerNosSelectionCommand(this.Engine, this.CommandLineService, filter.Options, cadOpenDocument.NodSidecarData), global::Collections.CadToolKind.Distribute, false);
            this.RefreshViewState();
            this.commandCompleted?.Invoke();
        }
        else
        {
            // Collects every ScPolyline among the engine's entities that the filter accepts as a
            // parcel boundary.
            global::System.Collections.Generic.List<global::GalriNor.App.CAD.Entities.ScPolyline> candidateParcelBoundaries = Enumerable.ToList(Enumerable.Where(Enumerable.OfType<global::GalriNor.App.CAD.Entities.ScPolyline>((global::System.Collections.IEnumerable)this.Engine.Entities), new Func<global::GalriNor.App.CAD.Entities.ScPolyline, bool>(filter.IsParcelPolyline)));
            global::Geometry.LabelGenerator labelGenerator = new global::Geometry.LabelGenerator();
            // The scale is resolved from the document's sidecar data and echoed to the command
            // line in invariant culture.
            double value = labelGenerator.ResolveNodScale(cadOpenDocument.NodSidecarData);
            this.CommandLineService.Record(global::Localization.StringTable.NodScalePrefix() + value.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            // Returns the number of labels created, which can differ from the number of candidate
            // polylines, since one parcel can yield several corner labels.
            int num = labelGenerator.CreateCornerNumberLabels(this.Engine, candidateParcelBoundaries, filter.Options, cadOpenDocument.NodSidecarData);
            global::CadImport.CommandHistory commandLineService = this.CommandLineService;
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(40, 1);
            defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CornerLabelsCreatedPrefix());
            defaultInterpolatedStringHandler.AppendFormatted(num);
            defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.CornerLabelsCreatedSuffix());
            commandLineService.Record(defaultInterpolatedStringHandler.ToStringAndClear());
            // A count of zero is reported as no parcels on the configured layer, using the layer
            // name from the dialog options.
            if (num == 0)
            {
                this.CommandLineService.Record(global::Localization.StringTable.NoParcelsOnLayerPrefix() + filter.Options.ParcelLayerName + global::Localization.StringTable.NoParcelsOnLayerSuffix());
            }
            else
            {
                global::CadImport.CommandHistory commandLineService2 = this.CommandLineService;
                defaultInterpolatedStringHandler = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(47, 2);
                defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.ParcelsProcessedPrefix());
                // Reports the count of candidate polylines, not of labels; for example, 3 parcels
                // with 4 corners each would log 12 labels created and 3 parcels processed.
                defaultInterpolatedStringHandler.AppendFormatted(candidateParcelBoundaries.Count);
                defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.ParcelsProcessedMiddle());
                defaultInterpolatedStringHandler.AppendFormatted(filter.Options.ParcelLayerName);
                defaultInterpolatedStringHandler.AppendLiteral(global::Localization.StringTable.ParcelsProcessedSuffix());
                commandLineService2.Record(defaultInterpolatedStringHandler.ToStringAndClear());
                // The active document is refreshed only when labels were actually added.
                this.documentService.RefreshActiveDocument();
            }
            this.RefreshViewState();
            this.redrawRequested?.Invoke();
            this.commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Picks the distance-label command from the dialog's method and hands it to the input
    /// controller; the labelling itself happens inside that command.
    /// </summary>
    private async Task LabelDistanceOnlyAsync()
    {
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(global::Localization.StringTable.LabelDistanceNoDocument());
            this.commandCompleted?.Invoke();
            return;
        }
        LabelDistanceOnlyDialogViewModel labelDistanceOnlyDialogViewModel = new LabelDistanceOnlyDialogViewModel();
        Models.LabelDistanceOnlyDialogResult labelDistanceOnlyDialogResult = await this.ShowLabelDistanceOnlyDialogAsync.Invoke(labelDistanceOnlyDialogViewModel);
        if (labelDistanceOnlyDialogResult == null)
        {
            this.CommandLineService.Record(global::Localization.StringTable.LabelDistanceCancelled());
            this.commandCompleted?.Invoke();
            return;
        }
        // Parcel settings from the active document's sidecar data are passed to whichever command
        // is chosen.
        global::System.Collections.Generic.Dictionary<string, string> dictionary = global::Subdivision.SidecarStore.CollectStringValues(this.documentService.ActiveDocument.NodSidecarData, global::Localization.StringTable.ParcelSettingsKey());
        // PickedSegment and SelectedSegment have their own commands; any other method value falls
        // back to SegmentDistanceLabelCommand.
        global::GalriNor.App.CAD.Commands.ICadCommand commandToQueue = labelDistanceOnlyDialogResult.Method switch
        {
            Models.LabelDistanceOnlyMethod.PickedSegment => new global::GalriNor.App.CAD.Commands.PickedSegmentDistanceLabelCommand(this.Engine, this.CommandLineService, labelDistanceOnlyDialogResult, dictionary), 
            Models.LabelDistanceOnlyMethod.SelectedSegment => new global::GalriNor.App.CAD.Commands.SelectedSegmentDistanceLabelCommand(this.Engine, this.CommandLineService, labelDistanceOnlyDialogResult, dictionary), 
            _ => new global::GalriNor.App.CAD.Commands.SegmentDistanceLabelCommand(this.Engine, this.CommandLineService, labelDistanceOnlyDialogResult, dictionary), 
        };
        // commandCompleted fires right after the command is queued, before the user has finished
        // interacting with it.
        this.cadInputController.StartCommand(commandToQueue, global::Collections.CadToolKind.Filter, false);
        this.RefreshViewState();
        this.commandCompleted?.Invoke();
    }

    /// <summary>
    /// When a one-process workflow state is passed, it is applied to the dialog before it is shown;
    /// otherwise the dialog starts from the saved parcel-number settings alone.
    /// </summary>
    private async Task RunLabelParcelNoWorkflowAsync(OneProcessWorkflowLabelParcelNoState oneProcessState = null)
    {
        this.CommandLineService.Record(global::Localization.StringTable.LabelParcelNoHeader());
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(global::Localization.StringTable.LabelParcelNoNoDocument());
            this.commandCompleted?.Invoke();
            return;
        }
        global::GalriNor.App.CAD.Services.CadOpenDocument activeDocument = this.documentService.ActiveDocument;
        // The dialog is seeded from the parcel-number settings stored in the active document's
        // sidecar data.
        LabelParcelNoDialogViewModel dialog = new LabelParcelNoDialogViewModel(global::Subdivision.SidecarStore.CollectStringValues(activeDocument.NodSidecarData, global::Localization.StringTable.ParcelNoSettingsKey()));
        if (oneProcessState != null)
        {
            MainWindowViewModel.ApplyLabelParcelNoState(dialog, oneProcessState);
        }
        // Showing the dialog and applying its result are delegated; this method raises
        // commandCompleted itself only on the no-document path.
        await this.ApplyLabelParcelNoDialogAsync(activeDocument, dialog);
    }

    private async Task LabelPointCoordinatesAsync()
    {
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(global::Localization.StringTable.PointCoordinatesNoDocument());
            this.commandCompleted?.Invoke();
            return;
        }
        this.CommandLineService.Record(global::Localization.StringTable.PointCoordinatesHeader());
        global::GalriNor.App.CAD.Services.CadOpenDocument cadOpenDocument = this.documentService.ActiveDocument;
        // Two settings groups are read from the sidecar: general parcel settings and settings
        // saved by earlier uses of this command.
        global::System.Collections.Generic.Dictionary<string, string> parcelSettings = global::Subdivision.SidecarStore.CollectStringValues(cadOpenDocument.NodSidecarData, global::Localization.StringTable.ParcelSettingsKey());
        global::System.Collections.Generic.Dictionary<string, string> savedSettings = global::Subdivision.SidecarStore.CollectStringValues(cadOpenDocument.NodSidecarData, global::Localization.StringTable.PointCoordinateSettingsKey());
        // The merge is case-insensitive and saved values win: if parcel settings hold Key=2 and
        // saved settings hold KEY=3, the dialog gets a single entry, Key=3.
        global::System.Collections.Generic.Dictionary<string, string> initialSettings = new global::System.Collections.Generic.Dictionary<string, string>(parcelSettings, global::System.StringComparer.OrdinalIgnoreCase);
        foreach (global::System.Collections.Generic.KeyValuePair<string, string> keyValuePair in savedSettings)
        {
            keyValuePair.Deconstruct(out var key, out var value);
            string key2 = key;
            string value2 = value;
            initialSettings[key2] = value2;
        }
        LabelPointCoordinatesDialogViewModel dialog = new LabelPointCoordinatesDialogViewModel(this.Engine, initialSettings);
        global::GalriNor.App.CAD.Annotation.PointCoordinateLabelDialogResult result = await this.ShowLabelPointCoordinatesDialogAsync.Invoke(dialog);
        // Both a null result and an explicit Cancel action end the command without changes.
        if (result == null || result.Action == global::Collections.DialogResultKind.Cancel)
        {
            this.CommandLineService.Record(global::Localization.StringTable.PointCoordinatesCancelled());
            this.commandCompleted?.Invoke();
            return;
        }
        // An Ok action opens the plotting-scale preferences page and then reruns this whole
        // method, so settings are read again and the dialog is shown anew; the rerun handles
        // logging and completion.
        if (result.Action == global::Collections.DialogResultKind.Ok)
        {
            await this.ShowPreferencesAsync(PreferencesPage.PlottingScale);
            await this.LabelPointCoordinatesAsync();
            return;
        }
        global::GalriNor.App.CAD.Annotation.PointCoordinateLabelOptions options = result.Options;
        // A result with no options is treated as a cancel.
        if (options == null)
        {
            this.CommandLineService.Record(global::Localization.StringTable.PointCoordinatesCancelled());
            this.commandCompleted?.Invoke();
            return;
        }
        // The chosen options are applied to the document before the interactive labelling command
        // starts.
        this.ApplyPointLabelSettings(cadOpenDocument, options);
        this.cadInputController.StartCommand(new global::GalriNor.App.CAD.Commands.PointCoordinateLabelCommand(this.Engine, this.CommandLineService, options), global::Collections.CadToolKind.Search, false);
        this.RefreshViewState();
        this.commandCompleted?.Invoke();
    }

    private async Task ShowLayerPropertiesAsync()
    {
        await this.ShowLayerPropertiesDialogAsync.Invoke(this.Engine);
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
    }

    private async Task ThawLayerAsync()
    {
        this.CommandLineService.Record(global::Localization.StringTable.LayerThawHeader());
        // The thaw dialog works directly on the engine; its result reports the layer name and how
        // many layers were thawed.
        Models.LayerThawDialogResult layerThawDialogResult = await this.ShowLayerThawDialogAsync.Invoke(this.Engine);
        if (layerThawDialogResult == null)
        {
            this.CommandLineService.Record(global::Localization.StringTable.LayerThawCancelled());
        }
        else if (layerThawDialogResult.ThawedLayerCount > 0)
        {
            this.CommandLineService.Record(global::Localization.StringTable.LayerPrefix() + layerThawDialogResult.LayerName + global::Localization.StringTable.LayerThawedSuffix());
        }
        else
        {
            this.CommandLineService.Record(global::Localization.StringTable.LayerPrefix() + layerThawDialogResult.LayerName + global::Localization.StringTable.LayerNotFrozenSuffix());
        }
        // All three outcomes, cancel included, end with a refresh, a redraw and commandCompleted.
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
        this.commandCompleted?.Invoke();
    }

    private async Task StartLdcReconstructionAsync()
    {
        this.CommandLineService.Record(global::Localization.StringTable.LdcReconstructionHeader());
        if (this.documentService.OpenDocuments.Count == 0)
        {
            this.CommandLineService.Record(global::Localization.StringTable.LdcReconstructionNoDocument());
            this.commandCompleted?.Invoke();
            return;
        }
        global::GalriNor.App.CAD.Services.CadOpenDocument activeDocument = this.documentService.ActiveDocument;
        // Traverse and coordinate precision are read from the document's sidecar data so the
        // dialog starts with the document's stored precision.
        int traversePrecision = global::Boundary.LdcReconstructor.ReadTraversePrecision(activeDocument.NodSidecarData);
        int coordinatePrecision = global::Boundary.LdcReconstructor.ReadCoordinatePrecision(activeDocument.NodSidecarData);
        LdcReconstructionDialogViewModel ldcReconstructionDialog = new LdcReconstructionDialogViewModel(new global::Boundary.LdcReconstructor(), traversePrecision, coordinatePrecision);
        // Running the dialog and applying its result are delegated to ReconstructLdcAsync.
        await this.ReconstructLdcAsync(ldcReconstructionDialog);
    }

    private async Task OpenLicenseDashboardAsync()
    {
        this.CommandLineService.Record(global::Localization.StringTable.LicenseDashboardHeader());
        await this.ShowLicenseDashboardDialogAsync.Invoke(new LicenseDashboardViewModel(this.printer, null));
        // Once the dashboard closes, a log entry is written and the status bar text is updated.
        global::CloudSync2.AppLogger.WriteLog(global::Localization.StringTable.LicenseDashboardClosedLog());
        this.StatusText = global::Localization.StringTable.LicenseDashboardStatus();
        this.RefreshViewState();
    }

    private async Task SelectLineTypeAsync()
    {
        string selected = await this.ShowOptionSelectorDialogAsync.Invoke(global::Localization.StringTable.LineTypeTitle(), this.LineTypeNames, this.SelectedLineTypeName);
        // A null or blank selection counts as a cancel and leaves the current line type unchanged;
        // this method raises no commandCompleted.
        if (string.IsNullOrWhiteSpace(selected))
        {
            this.CommandLineService.Record(global::Localization.StringTable.LineTypeCancelled());
            return;
        }
        this.SelectedLineTypeName = selected;
        // The logged name is read back from the engine's CurrentLineTypeName rather than from the
        // selected string.
        this.CommandLineService.Record(global::Localization.StringTable.CurrentLineTypePrefix() + this.Engine.CurrentLineTypeName);
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
    }

    private async Task SelectLineWeightAsync()
    {
        string selected = await this.ShowOptionSelectorDialogAsync.Invoke(global::Localization.StringTable.LineWeightTitle(), this.LineWeightNames, this.SelectedLineWeightName);
        if (string.IsNullOrWhiteSpace(selected))
        {
            this.CommandLineService.Record(global::Localization.StringTable.LineWeightCancelled());
            return;
        }
        this.SelectedLineWeightName = selected;
        // The engine's current line weight is converted with CadLineWeight.ToDisplayString for the
        // command-line message.
        this.CommandLineService.Record(global::Localization.StringTable.CurrentLineWeightPrefix() + global::GalriNor.App.CAD.Models.CadLineWeight.ToDisplayString(this.Engine.CurrentLineWeight));
        this.RefreshViewState();
        this.redrawRequested?.Invoke();
    }
}
