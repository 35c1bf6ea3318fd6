/*
 * Each command handler opens a dialog, then either starts an interactive CAD command with the
 * chosen options or writes results into the active document's sidecar data. Most handlers follow
 * the same pattern. They record a start message, stop early when no drawing is open or the dialog
 * returns null or false, and otherwise act, refresh the view state and raise commandCompleted.
 * Sidecar writes go through SidecarStore.StoreValueSet under a named section, followed by
 * Engine.MarkDirty and RefreshActiveDocument. Small nested classes carry state into dialog
 * callbacks, so the dialog can run a check, capture a selection or start a pick through this view
 * model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Alignment;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using GalriNor.App.Services.Terrain;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task RunPartitionWorkflowAsync(OneProcessWorkflowPartitionState? state)
    {
        CommandLineService.Record(StringTable.PartitionCommandStarted());
        // With no drawing open, the dialog is never built, and commandCompleted is still raised so
        // the command ends the same way as on the other exits.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.PartitionNoOpenDrawing());
            commandCompleted?.Invoke();
            return;
        }

        var dialog = new PartitionDialogViewModel(Engine);
        if (state is not null)
        {
            // A saved workflow state, when supplied, pre-fills the dialog before it is shown.
            ApplyPartitionStateToDialog(dialog, state);
        }

        PartitionDialogResult? result = await ShowPartitionDialogAsync(dialog);
        if (result is null)
        {
            CommandLineService.Record(StringTable.PartitionCancelled());
            commandCompleted?.Invoke();
            return;
        }

        // The chosen options are stored in the active document's sidecar first, and the same
        // options object is then handed to the partition command.
        WriteParcelPartitionSidecar(documentService.ActiveDocument, result.Options);
        cadInputController.StartCommand(new PartitionWorkflowCommand(Engine, CommandLineService, result.Options), CadToolKind.Parcel2, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task PasteSurfaceAsync()
    {
        CommandLineService.Record(StringTable.PasteSurfaceStarted());
        var dialog = new PasteSurfaceDialogViewModel(Engine);
        PasteSurfaceDialogResult? result = await ShowPasteSurfaceDialogAsync(dialog);
        if (result is null)
        {
            CommandLineService.Record(StringTable.PasteSurfaceCancelled());
            commandCompleted?.Invoke();
            return;
        }

        SurfacePasteResult pasteResult;
        try
        {
            // The service reports its progress through RecordSurfacePasteMessage. Any exception it
            // throws ends the command here with its message logged, and nothing is written to the
            // sidecar.
            pasteResult = new SurfacePasteService().PasteSurface(
                Engine,
                result.TargetMesh.EntityId,
                result.SourceMesh.EntityId,
                result.NewTinName,
                result.NewLayerName,
                result.CreateWireframe,
                RecordSurfacePasteMessage);
        }
        catch (Exception ex)
        {
            CommandLineService.Record(StringTable.PasteSurfaceFailedPrefix() + ex.Message);
            commandCompleted?.Invoke();
            return;
        }

        CadOpenDocument document = documentService.ActiveDocument;
        // Keys are matched case-insensitively. Triangle counts use the invariant culture, so the
        // stored text does not depend on the user's locale.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.TargetTinNameKey()] = result.TargetMesh.TinName,
            [StringTable.TargetLayerKey()] = result.TargetMesh.Layer,
            [StringTable.TargetHandleKey()] = result.TargetMesh.Handle,
            [StringTable.SourceTinNameKey()] = result.SourceMesh.TinName,
            [StringTable.SourceLayerKey()] = result.SourceMesh.Layer,
            [StringTable.SourceHandleKey()] = result.SourceMesh.Handle,
            [StringTable.NewTinNameKey()] = result.NewTinName,
            [StringTable.NewLayerNameKey()] = result.NewLayerName,
            [StringTable.CachedString6468()] = result.CreateWireframe.ToString(),
            [StringTable.OperationKey()] = StringTable.PasteSurfaceOperation(),
            [StringTable.TargetTrianglesKeptKey()] = pasteResult.TargetTrianglesKept.ToString(CultureInfo.InvariantCulture),
            [StringTable.TargetTrianglesRemovedKey()] = pasteResult.TargetTrianglesRemoved.ToString(CultureInfo.InvariantCulture),
            [StringTable.SourceTrianglesKeptKey()] = pasteResult.SourceTrianglesKept.ToString(CultureInfo.InvariantCulture),
            [StringTable.GapTrianglesKey()] = pasteResult.GapTriangles.ToString(CultureInfo.InvariantCulture),
            [StringTable.SourceKey()] = StringTable.PasteSurfaceSource(),
            [StringTable.UpdatedUtcKey()] = DateTimeOffset.UtcNow.ToString(),
        };
        // The whole record is stored under the paste-surface section of the active document's
        // sidecar data.
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.PasteSurfaceSection(), values, true);

        // The drawing is marked changed and the document, view and canvas are refreshed before the
        // target, source and new surface names are reported.
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
        redrawRequested?.Invoke();
        CommandLineService.Record(StringTable.PasteSurfaceCompleted());
        CommandLineService.Record(StringTable.PasteSurfaceTargetPrefix() + result.TargetMesh.TinName);
        CommandLineService.Record(StringTable.PasteSurfaceSourcePrefix() + result.SourceMesh.TinName);
        CommandLineService.Record(StringTable.PasteSurfaceResultPrefix() + pasteResult.Surface.Name);
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Carries the document, its source folders and the certification service to the dialog's
    /// check button.
    /// </summary>
    private sealed class CertificationCheckCall
    {
        /// <summary>
        /// PlanCertificationAsync fills these fields after its open-document check and before the
        /// dialog can call RunCertificationCheck.
        /// </summary>
        public CadOpenDocument Document = null!;
        public IReadOnlyList<string> Names = Array.Empty<string>();
        public global::Alignment.CertificationService Service = null!;

        /// <summary>
        /// Called each time the dialog runs its check. It reads Document.NodSidecarData and Names
        /// when invoked, not when the dialog was opened.
        /// </summary>
        public CertificationCheckResult RunCertificationCheck()
        {
            return Service.CheckCertification(Document.NodSidecarData, Names);
        }
    }

    /// <summary>
    /// Keeps the tie point that the database dialog hands back through its save callback.
    /// </summary>
    private sealed class TiePointSelectionHolder
    {
        public SurveyTiePointSelection? Selection;

        /// <summary>
        /// Completes synchronously. Each call overwrites the previous value, so the last selection
        /// saved is the one PolylineByDirectionAsync reads.
        /// </summary>
        public Task CaptureSelection(SurveyTiePointSelection selection)
        {
            Selection = selection;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Lets the preferences dialog start a plot-scale pick on the drawing through this view model.
    /// </summary>
    private sealed class PlotScalePickRequest
    {
        public MainWindowViewModel Owner = null!;
        public PreferencesDialogViewModel Preferences = null!;

        public Task<PreferencesPlotScalePickResult> PickPlotScale(PreferencesPlotScalePickMode mode)
        {
            // PaperSize is read at pick time, so a paper size changed in the dialog before the
            // pick is the one used.
            return Owner.PickPlotScaleAsync(mode, Preferences.PaperSize);
        }
    }

    /// <summary>
    /// Reloads the active drawing from its file, for the certification dialog's title-info step.
    /// A drawing that was never saved, or whose file is gone, cannot be reloaded.
    /// </summary>
    private async Task ResaveActiveDrawingAsync()
    {
        string? path = documentService.ActiveDocument?.FilePath;
        // A null active document, a blank path or a missing file all lead to the exception, which
        // reaches the dialog's callback; the path in it may be null.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            throw new System.IO.FileNotFoundException("The drawing has no file to reload.", path);
        }

        // Writes the active drawing back to its existing path through the DXF export; the false
        // argument is passed as is.
        await ExportDxfToFileAsync(path, false);
    }

    private async Task PlanCertificationAsync()
    {
        var context = new CertificationCheckCall();
        CommandLineService.Record(StringTable.PlanCertificationStarted());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.PlanCertificationNoOpenDrawing());
            commandCompleted?.Invoke();
            return;
        }

        context.Document = documentService.ActiveDocument;
        // The source paths are collected once. They feed both the dialog's check and the command,
        // and the workflow name is picked from them.
        context.Names = CollectSourcePaths(context.Document);
        string workflowName = PickPreferredSurveyReturnsSidecarRoot(context.Names);
        // The certification service is built with a null argument.
        context.Service = new global::Alignment.CertificationService(null);

        // The dialog gets three callbacks: the resave step, the certification check bound to this
        // context, and the message box.
        var dialog = new PlanCertificationDialogViewModel(ResaveActiveDrawingAsync, context.RunCertificationCheck, ShowMessageAsync);
        PlanCertificationDialogResult? result = await ShowPlanCertificationDialogAsync(dialog);
        if (result is null)
        {
            CommandLineService.Record(StringTable.PlanCertificationCancelled());
            commandCompleted?.Invoke();
            return;
        }

        CommandLineService.Record(StringTable.PlanCertificationModePrefix() + GetPlanCertificationText(result.Mode) + StringTable.ClosingSuffix());
        // The dialog's Titled is the service's title mode C; the dialog's other modes name no mode
        // of the service and are passed as they are.
        cadInputController.StartCommand(
            new PlanCertificationCommand(Engine, CommandLineService, context.Document.NodSidecarData, result.Mode == PlanCertificationMode.Titled ? PlanCertificationMode.C : result.Mode, null, workflowName, context.Names),
            CadToolKind.Extra,
            false);
        // The view is refreshed once the certification command has been handed to the input
        // controller.
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task ManagePlotStylesAsync()
    {
        string? plotStyle = await ShowPlotStyleManagerDialogAsync(plotStyleTableName);
        // A null or blank result leaves the plot style table unchanged. This method never raises
        // commandCompleted on either path.
        if (string.IsNullOrWhiteSpace(plotStyle))
        {
            CommandLineService.Record(StringTable.PlotStyleNotChanged());
            return;
        }

        SetPlotStyleTable(plotStyle);
        CommandLineService.Record(StringTable.PlotStyleSetPrefix() + plotStyle);
    }

    private async Task ShowPointListAsync()
    {
        var dialog = new PointListDialogViewModel(Engine, null);
        // A true result means the point list changed the drawing, so the document, view and canvas
        // are refreshed; false only logs that nothing changed.
        if (await ShowPointListDialogAsync(dialog))
        {
            documentService.RefreshActiveDocument();
            RefreshViewState();
            redrawRequested?.Invoke();
        }
        else
        {
            CommandLineService.Record(StringTable.PointListNoChanges());
        }

        commandCompleted?.Invoke();
    }

    private async Task PolylineByDirectionAsync()
    {
        CommandLineService.Record(StringTable.PolylineByDirectionStarted());
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.PolylineByDirectionNoOpenDrawing());
            commandCompleted?.Invoke();
            return;
        }

        PolylineByDirectionStartMethod? startMethod = await ShowPolyDirStartMethodDialogAsync(new PolyDirStartMethodDialogViewModel());
        // A null start method means the first dialog was cancelled.
        if (!startMethod.HasValue)
        {
            CommandLineService.Record(StringTable.PolylineByDirectionCancelled());
            commandCompleted?.Invoke();
            return;
        }

        PolylineByDirectionOptions options;
        switch (startMethod.Value)
        {
            case PolylineByDirectionStartMethod.Coordinates:
            {
                // The coordinate dialog supplies the northing and easting directly, and no
                // monument name is attached.
                PolyDirCoordinatesDialogResult? coordinates = await ShowPolyDirCoordinatesDialogAsync(new PolyDirCoordinatesDialogViewModel());
                if (coordinates is null)
                {
                    CommandLineService.Record(StringTable.PolylineByDirectionCancelled());
                    commandCompleted?.Invoke();
                    return;
                }

                options = CreatePolylineByDirectionOptions(PolylineByDirectionStartMethod.Coordinates, coordinates.Northing, coordinates.Easting, string.Empty);
                break;
            }
            case PolylineByDirectionStartMethod.TiePoint:
            {
                var holder = new TiePointSelectionHolder();
                // The current tie point is read from the document's tie-point sidecar section and
                // pre-selects the matching entry in the database dialog.
                SurveyTiePointSelection current = SurveyTiePointSelection.FromValues(
                    SidecarStore.CollectStringValues(documentService.ActiveDocument.NodSidecarData, StringTable.TiePointSection()));
                holder.Selection = null;
                // The dialog reports the saved choice through holder.CaptureSelection instead of
                // through its return value, which only says whether it was accepted.
                var dialog = new TiePointDatabaseDialogViewModel(tiePointStore, current, holder.CaptureSelection, ShowConfirmationAsync, ShowMessageAsync);
                bool accepted = await ShowTiePointDatabaseDialogAsync(dialog);

                double northing;
                double easting;
                // Every test must pass. Null texts become empty and fail to parse. Values are
                // trimmed and parsed with the invariant culture and Float style, so " 1234.5 "
                // gives 1234.5, while "1234,5" fails because thousands separators are not allowed.
                if (!accepted
                    || holder.Selection == null
                    || !double.TryParse((holder.Selection.Northing ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out northing)
                    || !double.TryParse((holder.Selection.Easting ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out easting))
                {
                    CommandLineService.Record(StringTable.TiePointNotSelected());
                    commandCompleted?.Invoke();
                    return;
                }

                // The monument name is logged and also passed into the options, next to the parsed
                // coordinates.
                CommandLineService.Record(StringTable.TiePointStartPrefix() + holder.Selection.MonumentName);
                options = CreatePolylineByDirectionOptions(PolylineByDirectionStartMethod.TiePoint, northing, easting, holder.Selection.MonumentName);
                break;
            }
            default:
                // Any other start method picks the start point on screen, with null northing and
                // easting.
                options = CreatePolylineByDirectionOptions(PolylineByDirectionStartMethod.PickOnScreen, null, null, string.Empty);
                break;
        }

        // The polyline command runs under the Polyline2 tool; the true argument is passed as is.
        cadInputController.StartCommand(new PolylineByDirectionCommand(Engine, CommandLineService, options), CadToolKind.Polyline2, true);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task ShowPreferencesAsync(OneProcessWorkflowPreferencesState? state, PreferencesPage page)
    {
        // PickPlotScale dereferences both Owner and Preferences, so both are set before the picker
        // is handed to the dialog.
        var request = new PlotScalePickRequest();
        request.Owner = this;
        CadOpenDocument document = documentService.ActiveDocument;
        // The returned flag says whether defaults were added to the sidecar. If so, the drawing is
        // marked changed even when the dialog is later cancelled.
        bool addedMissing = PreferencesSidecar.ApplyMissingPreferences(document.NodSidecarData, null);
        Dictionary<string, string> values = PreferencesSidecar.LoadAllPreferences(document.NodSidecarData, (SupportFileLocator?)null);
        request.Preferences = new PreferencesDialogViewModel(values);
        if (state is not null)
        {
            ApplyPreferencesStateToDialog(request.Preferences, state);
        }

        // The dialog opens on the requested page.
        request.Preferences.NavigatePage(page);
        request.Preferences.PlotScalePicker = request.PickPlotScale;
        if (addedMissing)
        {
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
        }

        if (!await ShowPreferencesDialogAsync(request.Preferences))
        {
            CommandLineService.Record(StringTable.PreferencesCancelled());
            commandCompleted?.Invoke();
            return;
        }

        Dictionary<string, string> updated = request.Preferences.BuildValues();
        // savedToFile only chooses which confirmation message is shown.
        bool savedToFile = PreferencesSidecar.SavePreferences(updated, (SupportFileLocator?)null);
        // The source and timestamp keys are added after the save-to-file call and before the
        // sidecar write.
        updated[StringTable.SourceKey()] = StringTable.PreferencesSource();
        updated[StringTable.UpdatedUtcKey()] = DateTimeOffset.UtcNow.ToString();
        // The updated values, with those two keys, are stored under the preferences section.
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.PreferencesSection(), updated, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        CommandLineService.Record(savedToFile ? StringTable.PreferencesSavedToFile() : StringTable.PreferencesSaved());
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task RaindropAsync()
    {
        CommandLineService.Record(StringTable.RaindropStarted());
        // The raindrop command is started through CommandManager under the RaindropTrace tool,
        // with no dialog and no open-document check.
        CommandManager.StartCommand(new RaindropCommand(Engine, CommandLineService), CadToolKind.RaindropTrace, true);
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
        // Awaiting a completed task does nothing; every step above has already run synchronously
        // before this method returns.
        await Task.CompletedTask;
    }
}
