/*
 * Runs the survey-related commands of the main window: subdivision compliance, field-entry
 * dialogs, survey info, survey returns, claimant tables and settings saves. Most commands follow
 * one shape: record a start message, stop early when no document is open, read stored values from
 * the active document's sidecar data, show a dialog, and write the dialog's values back to the
 * sidecar before acting. An action then either starts an interactive CAD command through the input
 * controller or runs the survey-returns pipeline directly. After that the engine is marked dirty
 * and the document and view are refreshed. Most paths end by invoking commandCompleted, whether
 * the user confirmed, cancelled or the pipeline failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private async Task RunSubdivisionComplianceAsync()
    {
		{
			var message = StringTable.etK();
			CommandLineService.Record(message);
		}
        if (documentService.OpenDocuments.Count == 0)
        {
			{
				var message = StringTable.FKv();
				CommandLineService.Record(message);
			}
			commandCompleted?.Invoke();
            return;
        }
        CadOpenDocument document = documentService.ActiveDocument;
        // The dialog's source name falls back from FilePath to BridgeSourceFilePath to
        // DrawingName. For example, an unsaved drawing with no bridge source passes its drawing
        // name. The boundary callbacks close over the document read at the start, so they act on
        // that document.
        SubdivisionComplianceDialogViewModel viewModel = new SubdivisionComplianceDialogViewModel(document.NodSidecarData, Engine, (document.FilePath ?? document.BridgeSourceFilePath) ?? document.DrawingName)
		{
			SelectBoundaryFromDrawingAsync = () => PickSubdivisionBoundaryAsync(document),
			CreateBoundaryInDrawingAsync = (name, description) => CreateSubdivisionBoundaryAsync(document, name, description),
			ValuesChanged = delegate
			{
				// Each value edit in the dialog marks the engine dirty at once, so the drawing
				// counts as changed even before the dialog closes.
				Engine.MarkDirty();
			}
		};
        SubdivisionComplianceDialogResult subdivisionComplianceDialogResult = await ShowSubdivisionComplianceDialogAsync(viewModel);
        // A null result and Close both end the command without writing anything to the sidecar.
        if (subdivisionComplianceDialogResult == null || subdivisionComplianceDialogResult.Action == SubdivisionComplianceDialogAction.Close)
        {
			{
				var message = StringTable.FKW();
				CommandLineService.Record(message);
			}
			commandCompleted?.Invoke();
            return;
        }
        // The dialog values are stored for every remaining action before branching, so boundary
        // picking and creation start from the saved values.
        WriteSubdivisionComplianceSidecar(document, subdivisionComplianceDialogResult);
        if (subdivisionComplianceDialogResult.Action == SubdivisionComplianceDialogAction.SelectBoundary)
        {
            await PickSubdivisionBoundaryAsync(document);
        }
        else if (subdivisionComplianceDialogResult.Action == SubdivisionComplianceDialogAction.CreateParkPlayground || subdivisionComplianceDialogResult.Action == SubdivisionComplianceDialogAction.CreateCommunityFacilities)
        {
            // The park/playground and community-facility actions share one creation command and
            // differ only in the prompt and undo texts; park/playground selects the second string of each pair.
            bool isFirstKind = subdivisionComplianceDialogResult.Action == SubdivisionComplianceDialogAction.CreateParkPlayground;
            string prompt = ((!isFirstKind) ? StringTable.CachedString12929() : StringTable.CachedString12928());
            string undo = ((!isFirstKind) ? StringTable.ErM() : StringTable.Erl());
            // The creation command is only started here, not awaited. Its result is written later
            // through the callback, tagged with the chosen action so the two boundary kinds are
            // stored apart.
            cadInputController.StartCommand(new SubdivisionComplianceBoundaryCreationCommand(Engine, CommandLineService, prompt, undo, new SubdivisionBoundaryBuilder(), creation => WriteSubdivisionBoundarySidecar(document, subdivisionComplianceDialogResult.Action, creation), null), CadToolKind.Boolean, false);
            RefreshViewState();
            commandCompleted?.Invoke();
        }
        else
        {
			{
				// Any other action records a message and refreshes the view without starting a
				// command.
				var message = StringTable.FKw();
				CommandLineService.Record(message);
			}
			RefreshViewState();
            commandCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Each field tuple's first item is its sidecar key and its third is the fallback value. A
    /// value already stored under that key wins. For example, a field ("k", label, "0") shows the
    /// stored value for "k" if there is one, else "0". Cancelling writes nothing.
    /// </summary>
    private async Task ShowFieldDialogAsync(string sidecarKey, string caption, string heading, IReadOnlyList<(string, string, string)> dataFields, string footer, string note)
    {
        CadOpenDocument document = documentService.ActiveDocument;
        var defaults = SidecarStore.CollectStringValues(document.NodSidecarData, sidecarKey);
        SeltaNoDataDialogViewModel dialog = new SeltaNoDataDialogViewModel(caption, heading, dataFields.Select(field => new SeltaNoDataField(field.Item1, field.Item2, defaults.TryGetValue(field.Item1, out string? value) ? value : field.Item3)), footer);
        if (!await ShowSeltaNoDataDialogAsync(dialog))
        {
			CommandLineService.Record(caption + StringTable.FKX());
			commandCompleted?.Invoke();
            return;
        }
        Dictionary<string, string> values = dialog.ToPersistenceDictionary();
        // The note and a UTC timestamp are written after the dialog values, so they replace any
        // field that uses the same keys.
        values[StringTable.boR()] = note;
        values[StringTable.bor()] = DateTimeOffset.UtcNow.ToString();
        SidecarStore.StoreValueSet(document.NodSidecarData, sidecarKey, values, true);
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
		CommandLineService.Record(caption + StringTable.FKx());
		RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// The record is read and written through a fresh SurveyInfoService. A null dialog result means
    /// cancel, and in that case the document is left untouched.
    /// </summary>
    private async Task EditSurveyInfoAsync()
    {
        CadOpenDocument document = documentService.ActiveDocument;
        SurveyInfoService surveyInfoService = new SurveyInfoService();
        SurveyInfoRecord surveyInfoRecord = surveyInfoService.Read(document);
        SurveyInfoRecord? surveyInfoRecord2 = await ShowSurveyInfoDialogAsync(surveyInfoRecord);
        if (surveyInfoRecord2 == null)
        {
			{
				var message = StringTable.FKY();
				CommandLineService.Record(message);
			}
			commandCompleted?.Invoke();
            return;
        }
        surveyInfoService.Write(document, surveyInfoRecord2);
        documentService.RefreshActiveDocument();
		{
			var message = StringTable.FKy();
			CommandLineService.Record(message);
		}
		RefreshViewState();
        commandCompleted?.Invoke();
    }

    private async Task RunSurveyReturnsWorkflowAsync(OneProcessWorkflowSurveyReturnsState? state)
    {
		{
			var message = StringTable.FKZ();
			CommandLineService.Record(message);
		}
        if (documentService.OpenDocuments.Count == 0)
        {
			{
				var message = StringTable.FKz();
				CommandLineService.Record(message);
			}
			commandCompleted?.Invoke();
            return;
        }
        CadOpenDocument document = documentService.ActiveDocument;
        Dictionary<string, string> dictionary = SidecarStore.CollectStringValues(document.NodSidecarData, StringTable.axi());
        // The output folder and the second dialog value come from the values stored under the
        // survey-returns key. The second value falls back to a fixed default when it was never
        // stored.
        string outputFolder = ResolveOutputFolder(document, dictionary);
        string avalue = (dictionary.TryGetValue(StringTable.apP(), out var storedValue) ? storedValue : StringTable.Wg());
        SurveyReturnsDialogViewModel viewModel = new SurveyReturnsDialogViewModel(outputFolder, avalue, PickSurveyReturnsOutputFolderAsync);
        if (state != null)
        {
            // When a saved workflow state is passed in, it pre-fills the dialog over the stored
            // defaults.
            ApplySurveyReturnsState(viewModel, state);
        }
        // The dialog can run the workflow itself through this callback, which is bound to the
        // captured document and this same view model.
        viewModel.RunConformToApprovedLdcAsync = (SurveyReturnsRequest request) => RunSurveyReturnsWorkflow(document, request, viewModel);
        SurveyReturnsDialogResult dialogResult = await ShowSurveyReturnsDialogAsync(viewModel);
        if (dialogResult == null || dialogResult.Action == SurveyReturnsDialogAction.Cancel)
        {
			{
				var message = StringTable.FkA();
				CommandLineService.Record(message);
			}
            commandCompleted?.Invoke();
            return;
        }
        // The request is stored before the Save check, so choosing Save keeps the entered values
        // without running the pipeline.
        WriteSurveyReturnsRecord(document, dialogResult.Request);
        if (dialogResult.Action == SurveyReturnsDialogAction.Save)
        {
			{
				var message = StringTable.Fka();
				CommandLineService.Record(message);
			}
			commandCompleted?.Invoke();
            return;
        }
        try
        {
            // Progress<T> raises its handler on the synchronization context where it was created,
            // so reports reach the command line on that context. Only the text part of each report
            // is recorded.
            Progress<ProgressReport> progress = new Progress<ProgressReport>(report =>
            {
                var (_, text) = report;
                CommandLineService.Record(text);
            });
            SurveyReturnsPipelineResult surveyReturnsPipelineResult = await surveyReturnsPipeline.RunAsync(Engine, document.NodSidecarData, dialogResult.Request, document.FilePath ?? document.BridgeSourceFilePath, document.DrawingName, FlushSurveyReturnsHostAsync, (string message) => ShowConfirmAsync(message), fileExplorerLauncher, progress);
            // Only failed steps have their messages echoed to the command line.
            foreach (MeasurementResult item in surveyReturnsPipelineResult.Steps.Where(step =>
            {
                var (_, _, succeeded, _) = step;
                return !succeeded;
            }))
            {
                CommandLineService.Record(item.Message);
            }
            // The refresh runs after the pipeline returns as well as between its steps, so the
            // final state is shown even if the last step did not flush.
            Engine.MarkDirty();
            documentService.RefreshActiveDocument();
            RefreshViewState();
            redrawRequested?.Invoke();
			CommandLineService.Record(surveyReturnsPipelineResult.Message + StringTable.FkB() + surveyReturnsPipelineResult.OutputFolder);
			IReadOnlyList<string>? outputPaths = surveyReturnsPipelineResult.OutputPaths;
            // The primary path is the first output path that exists on disk. If none exists, it is
            // the first non-blank path, and it is null when the list is null or no path qualifies.
            // For example, ["", "a.pdf" (missing), "b.dxf" (present)] gives "b.dxf", and with
            // neither file present it gives "a.pdf".
            string? primaryPath = ((outputPaths != null) ? outputPaths.FirstOrDefault((string path) => File.Exists(path)) : null) ?? ((surveyReturnsPipelineResult.OutputPaths != null) ? surveyReturnsPipelineResult.OutputPaths.FirstOrDefault((string path) => !string.IsNullOrWhiteSpace(path)) : null);
            // Every path equal to the primary one, ignoring case, is left out of the extra list. A
            // null OutputPaths passes null.
            await ShowReportCompletionAsync(StringTable.axi(), primaryPath, StringTable.Fkb(), surveyReturnsPipelineResult.OutputPaths?.Where((string path) => !string.Equals(path, primaryPath, StringComparison.OrdinalIgnoreCase)).ToList());
        }
        catch (Exception exception)
        {
			// The exception is not rethrown, so commandCompleted still runs after a failure in the
			// pipeline or in the steps after it.
			CommandLineService.Record(StringTable.FkC() + exception.Message);
			await ShowMessageAsync(StringTable.EEw(), StringTable.Fkc() + exception.Message);
        }
        commandCompleted?.Invoke();
    }

    private async Task RunTableClaimantAsync()
    {
        if (documentService.OpenDocuments.Count == 0)
        {
			{
				var message = StringTable.FkD();
				CommandLineService.Record(message);
			}
			commandCompleted?.Invoke();
            return;
        }
        CadOpenDocument document = documentService.ActiveDocument;
        // The dialog opens with options rebuilt from the claimant values stored in the sidecar.
        TableClaimantDialogResult tableClaimantDialogResult = await ShowTableClaimantDialogAsync(new TableClaimantDialogViewModel(TableClaimantOptions.FromDictionary(SidecarStore.CollectSurveyValues(document.NodSidecarData, StringTable.awn()))));
        if (tableClaimantDialogResult == null)
        {
			{
				var message = StringTable.Fkd();
				CommandLineService.Record(message);
			}
			commandCompleted?.Invoke();
            return;
        }
        // The options are stored before the command starts, so the next dialog opens with them
        // even if the table command is abandoned.
        SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.awn(), tableClaimantDialogResult.Options.ToDictionary(), false);
        cadInputController.StartCommand(new ClaimantTableCommand(Engine, document.NodSidecarData, CommandLineService, tableClaimantDialogResult.Options), CadToolKind.Select, false);
        RefreshViewState();
        commandCompleted?.Invoke();
    }

    /// <summary>
    /// Between survey-returns steps the drawing's changes are handed to the document list and the
    /// view, so later steps read the state that earlier ones left.
    /// </summary>
    private Task FlushSurveyReturnsHostAsync()
    {
        Engine.MarkDirty();
        documentService.RefreshActiveDocument();
        RefreshViewState();
        redrawRequested?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the user to confirm a survey-returns step; with no confirmation host attached the step
    /// is not confirmed.
    /// </summary>
    private Task<bool> ShowConfirmAsync(string message)
    {
        // A missing confirmation host counts as a refusal rather than an approval.
        return ShowConfirmationAsync is null
            ? Task.FromResult(false)
            : ShowConfirmationAsync(StringTable.SurveyReturnsTitle(), message);
    }

    private async Task RunSaveSettingsAsync()
    {
		// The same string serves as command name and title, and no confirmation is asked because
		// overwrite is false.
		await RunPromptedActionAsync(StringTable.axk(), StringTable.axk(), StringTable.axK(), false);
    }

    private async Task RunSaveSettingsOverwriteAsync()
    {
		// Passing true makes the run depend on the user confirming the overwrite.
		await RunPromptedActionAsync(StringTable.aYy(), StringTable.aYy(), StringTable.aYY(), true);
    }

    /// <summary>
    /// Writes the prompt to the command line and runs the named command. An overwriting action
    /// runs only after the user confirms it.
    /// </summary>
    private async Task RunPromptedActionAsync(string commandName, string title, string prompt, bool overwrite)
    {
        CommandLineService.Record(prompt);
        // The prompt is recorded before confirmation, so it appears even when the user declines.
        // Without a confirmation host an overwriting action never runs, and non-overwriting
        // actions never consult the host.
        if (overwrite && (ShowConfirmationAsync is null || !await ShowConfirmationAsync(title, prompt)))
        {
            return;
        }

        await ExecuteCommandSilentlyAsync(commandName);
    }
}
