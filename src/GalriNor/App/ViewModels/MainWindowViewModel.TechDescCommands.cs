/*
 * Provides main-window commands that collect input through dialogs and then change or report on
 * the active drawing. These cover tabular and boundary technical descriptions, text styles,
 * text-to-points, the tie-point database and TIN editing. Commands log a token, exit early with a
 * message when no drawing is open or a dialog is cancelled, and keep per-document settings in
 * NodSidecarData. Four of the six methods raise commandCompleted on their normal exits; text-style
 * assignment never does, and the tie-point command does so only when its dialog returns false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using Alignment;
using Avalonia.Input.Platform;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Runs one tabular export. title is prefixed to the logged command and sent to the generator,
    /// and extension names the sidecar section that overrides the shared values. exportToPsd
    /// injects the PSD transformation token into dialog values and the request procedure.
    /// filterName reaches only WriteTabularTechDescription.
    /// </summary>
    private async Task ExportTabularTechDescAsync(
        string title, string extension,
        bool exportToPsd = false, string? filterName = null)
    {
        CommandLineService.Record(StringTable.LotTabularEntryCommandToken() + title);

        // With no document open there is no ActiveDocument, so the error is logged and completion
        // signalled at once.
        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.LotTabularEntryErrorNoDrawingCalculationLot());
            commandCompleted?.Invoke();
            return;
        }

        var doc = documentService.ActiveDocument;
        // Shared output values are collected first, and the extension section's entries then
        // overwrite matching keys. For example, a plan-number key present in both ends up with the
        // extension's value.
        var merged = SidecarStore.CollectStringValues(doc.NodSidecarData, StringTable.LotTabularTechDescriptionOutputValues());
        foreach (var pair in SidecarStore.CollectStringValues(doc.NodSidecarData, extension))
            merged[pair.Key] = pair.Value;
        // Persisting happens before the PSD token is inserted, so the stored values exclude that
        // token.
        SignatoryStore.WriteSidecarValues(doc.NodSidecarData, merged, true, null);

        if (exportToPsd)
            merged[StringTable.PLSTaxMapOutput()] = StringTable.PLSTaxMapPsdTransformationToken();

        var viewModel = new TabularTechDescDialogViewModel(merged, ListPolylineLabels());
        var result = await ShowTabularTechDescDialogAsync(viewModel);
        // Both a null result and a rejected dialog are treated as a cancel.
        if (result?.Accepted != true)
        {
            CommandLineService.Record(StringTable.LotTabularEntryCancelled());
            commandCompleted?.Invoke();
            return;
        }

        // The accepted entries are written to the document before generation, so they survive a
        // failed generation.
        WriteTabularTechDescription(
            doc,
            result,
            title,
            extension,
            filterName);

        // The approved date is converted with the invariant culture's default format, with no
        // explicit pattern. For a PSD export the procedure is replaced by the transformation
        // token.
        var tabularTechDescEntryRequest = new TechDescRequest(
            title,
            extension,
            result.ApprovedSurveyPlanNo,
            result.ApprovedDate.ToString(CultureInfo.InvariantCulture),
            result.GeodeticEngineerName,
            result.PrcRegistrationNumber,
            result.PrcRegistrationDate,
            result.ApprovingSignatory,
            result.OfficialDesignation,
            exportToPsd ? StringTable.PLSTaxMapPsdTransformationToken() : result.Procedure,
            result.ProcessingMode,
            result.SelectedBlock);

        CommandLineService.Record(StringTable.LotTabularEntrySubmitted());
        // Only IO, access and security exceptions are caught here. Other exceptions escape before
        // RefreshViewState and commandCompleted.
        try
        {
            var tabular = projectTemplateStore.Generate(
                doc,
                tabularTechDescEntryRequest);
            // Adapter messages are logged ahead of the overall result message.
            foreach (var message in tabular.AdapterMessages)
                CommandLineService.Record(message);
            CommandLineService.Record(tabular.Message);
            // The path, the lot summary and the completion dialog appear only for a successful run
            // with a non-blank output path.
            if (tabular.Success && !string.IsNullOrWhiteSpace(tabular.OutputPath))
            {
                CommandLineService.Record(StringTable.TabularDocumentGenerated() + tabular.OutputPath);
                CommandLineService.Record($"{StringTable.LotTabularEntryExportSummary()}{tabular.LotCount}{StringTable.LotTabularEntryResultantLotsLabel()}{tabular.ResultantLotCount}{StringTable.LotTabularEntryBlockLotsLabel()}{tabular.BlockLotCount}{StringTable.LotTabularEntryRoadLotsLabel()}{tabular.RoadLotCount}{StringTable.LotTabularEntryAlleysLabel()}{tabular.AlleyCount}{StringTable.SummarySuffix()}");
                await ShowReportCompletionAsync(
                    StringTable.OutputGeneratedTitle(),
                    tabular.OutputPath,
                    StringTable.LotTabularEntryOutputKind(),
                    null);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            CommandLineService.Record(StringTable.LotTabularEntryTabularDocWriteErrorPrefix() + ex.Message);
        }

        // This runs after success, after an unsuccessful result, or after a caught IO-type
        // exception.
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Handles the boundary technical description from a workflow recovery action or through the
    /// dialog. A given presetState is applied to the dialog view model first, so both paths start
    /// from it.
    /// </summary>
    private async Task ExportTechDescBoundaryAsync(
        OneProcessWorkflowBoundaryTdState? presetState = null,
        OneProcessWorkflowBoundaryTdAction recoveryAction = default)
    {
        CommandLineService.Record(StringTable.LotBoundaryTechDescExportCommandToken());

        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.LotBoundaryTechDescExportErrorNoDrawingCalculationLot());
            commandCompleted?.Invoke();
            return;
        }

        var doc = documentService.ActiveDocument;
        var service = new BoundaryTechDescService();
        var viewModel = new TechDescBoundaryDialogViewModel(doc, service);
        if (presetState is not null)
            ApplyBoundaryTdStateToDialog(viewModel, presetState);

        // The clear path bypasses the dialog and has no try block, so a throwing ClearBoundaryData
        // skips the logging, refreshes and commandCompleted.
        if (recoveryAction == OneProcessWorkflowBoundaryTdAction.ClearBoundary)
        {
            var result = service.ClearBoundaryData(doc);
            CommandLineService.Record(result);
            RefreshViewState();
            redrawRequested?.Invoke();
            documentService.RefreshActiveDocument();
            commandCompleted?.Invoke();
            return;
        }

        // The recreate path bypasses the dialog and builds its request from the view model, which
        // carries at most the preset state. Errors are logged with the prefix rather than
        // rethrown.
        if (recoveryAction == OneProcessWorkflowBoundaryTdAction.CreateTechDescBoundary)
        {
            try
            {
                var result = service.ApplyBoundaryRequest(
                    doc,
                    viewModel.BuildRequest());
                CommandLineService.Record(result);
            }
            catch (Exception ex)
            {
                CommandLineService.Record(StringTable.LotBoundaryTechDescExportErrorPrefix() + ex.Message);
            }

            RefreshViewState();
            redrawRequested?.Invoke();
            documentService.RefreshActiveDocument();
            commandCompleted?.Invoke();
            return;
        }

        var dialogResult = await ShowTechDescBoundaryDialogAsync(viewModel);
        // A null result is a cancel. The drawing is unchanged, so there is no redraw or document
        // refresh.
        if (dialogResult is null)
        {
            CommandLineService.Record(StringTable.LotBoundaryTechDescExportCancelled());
            commandCompleted?.Invoke();
            return;
        }

        try
        {
            // ValidateSkeleton applies the dialog's request, DrawBoundary just reports the view
            // model's status text, and any other action synchronises boundaries. Exceptions are
            // logged with the error prefix.
            string message = dialogResult.Action switch
            {
                TechDescBoundaryDialogAction.ValidateSkeleton =>
                    service.ApplyBoundaryRequest(doc, dialogResult.Request),
                TechDescBoundaryDialogAction.DrawBoundary =>
                    viewModel.StatusText,
                _ =>
                    service.SyncBoundaries(doc)
            };
            CommandLineService.Record(message);
        }
        catch (Exception ex)
        {
            CommandLineService.Record(StringTable.LotBoundaryTechDescExportErrorPrefix() + ex.Message);
        }

        // These refreshes run whether or not the selected action threw.
        RefreshViewState();
        redrawRequested?.Invoke();
        documentService.RefreshActiveDocument();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Loads the style set edited in the dialog into the engine. There is no open-document check,
    /// and commandCompleted is not raised on cancel or success.
    /// </summary>
    private async Task AssignTextStyleAsync()
    {
        var result = await ShowTextStyleDialogAsync(
            Engine.TextStyles.Styles,
            Engine.TextStyles.CurrentStyleName);
        if (result is null)
        {
            CommandLineService.Record(StringTable.PropertiesEditorStyleAssignmentCancelled());
            return;
        }

        // The engine is marked dirty so the change counts as unsaved. The logged name is the
        // engine's current style after loading.
        Engine.TextStyles.Load(result.Styles, result.CurrentStyleName);
        Engine.MarkDirty();
        CommandLineService.Record(StringTable.PropertiesEditorCurrentTextStyle() + Engine.TextStyles.CurrentStyleName);
        RefreshViewState();
        redrawRequested?.Invoke();
    }

    private async Task TextToPointsAsync()
    {
        CommandLineService.Record(StringTable.PointPlottingTextToPointsCommand());

        if (documentService.OpenDocuments.Count == 0)
        {
            CommandLineService.Record(StringTable.PointPlottingTextToPointsErrorNoActiveDrawing());
            commandCompleted?.Invoke();
            return;
        }

        // The dialog only gathers options, and TextToPointsCommand does the work once it is
        // started on the CAD input controller.
        var dialogViewModel = new TextToPointsDialogViewModel(Engine);
        var result = await ShowTextToPointsDialogAsync(dialogViewModel);
        if (result is null)
        {
            CommandLineService.Record(StringTable.PointPlottingTextToPointsCancelled());
            commandCompleted?.Invoke();
            return;
        }

        // Completion is signalled right after the command is started, not when it finishes.
        cadInputController.StartCommand(new TextToPointsCommand(Engine, CommandLineService, result.Options), CadToolKind.Show, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Seeds the tie-point dialog from the document's tie-point section and delegates saving to
    /// SaveTiePointSelection and prompts to the window's dialogs. It reads ActiveDocument without
    /// checking for an open document.
    /// </summary>
    private async Task OpenTiePointDatabaseAsync()
    {
        var selection = SurveyTiePointSelection.FromValues(
            SidecarStore.CollectStringValues(documentService.ActiveDocument.NodSidecarData, StringTable.TiePointSectionKey()));
        var dialogViewModel = new TiePointDatabaseDialogViewModel(
            tiePointStore,
            selection,
            new Func<SurveyTiePointSelection, Task>(SaveTiePointSelection),
            ShowConfirmationAsync,
            ShowMessageAsync);
        if (!await ShowTiePointDatabaseDialogAsync(dialogViewModel))
        {
            CommandLineService.Record(StringTable.TiePointDatabaseCancelled());
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Selects a TIN mesh, writes an edit-session record to the sidecar, and then runs the TIN
    /// editor dialog to completion.
    /// </summary>
    private async Task EditTinSurfaceAsync()
    {
        CommandLineService.Record(StringTable.TinEditorCommandToken());
        CommandLineService.Record(StringTable.TinEditorSelectMeshPrompt());

        var selectorViewModel = new TinMeshSelectorDialogViewModel(Engine);
        var selection = await ShowTinMeshSelectorDialogAsync(selectorViewModel);
        if (selection is null)
        {
            CommandLineService.Record(StringTable.TinEditorCancelled());
            commandCompleted?.Invoke();
            return;
        }

        var sidecar = documentService.ActiveDocument.NodSidecarData;
        var section = StringTable.TinEditorSidecarSection();
        // Case-insensitive keys mean assignments differing only in case overwrite one entry.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [StringTable.SidecarTypeKey()] = StringTable.TinSurfaceTypeValue(),
            [StringTable.TinEditorSourceKey()] = StringTable.TinEditorSourceValue(),
            [StringTable.TinEditorModeKey()] = StringTable.TinEditorModeValue(),
            [StringTable.SurfaceNameKey()] = selection.Surface.Surface.Name
        };
        // A selected layer wins; otherwise the surface's own layer is stored.
        values[StringTable.LayerKey()] = selection.SelectedLayer ?? selection.Surface.LayerName;
        values[StringTable.UseLayerKey()] = selection.UseLayer ? StringTable.TrueValue() : StringTable.TinEditorUseLayerFalseValue();
        values[StringTable.StatusKey()] = StringTable.TinEditorStatusValue();
        // The UTC time is converted with DateTimeOffset's parameterless ToString, which uses the
        // current culture's format, so the stored text varies with the user's locale.
        values[StringTable.UpdatedAtKey()] = DateTimeOffset.UtcNow.ToString();
        // Storing, marking dirty and refreshing happen before the editor opens, so the session
        // record exists during editing.
        SidecarStore.StoreValueSet(sidecar, section, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();

        // The editor receives callbacks for logging, named and CAD command execution, committing
        // and resetting, routing its edits through this view model.
        var editorViewModel = new TinEditorDialogViewModel(
            Engine,
            CommandLineService,
            selection.Surface,
            new Action<string>(CommandLineService.Record),
            new Func<string, bool>(TryRunCommand),
            new Action<ICadCommand, CadToolKind>(ExecuteCadCommand),
            new Action(CommitChanges),
            new Action(ResetSession));
        // The closing log and refreshes wait until the editor dialog has closed.
        await ShowTinEditorDialogAsync(editorViewModel);

        CommandLineService.Record(StringTable.TinEditorClosedPrefix() + selection.Surface.Surface.Name + StringTable.ClosingSuffix());
        RefreshViewState();
        redrawRequested?.Invoke();
        commandCompleted?.Invoke();
    }
}
