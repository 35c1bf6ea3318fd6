/*
 * Carries out several one-process workflow steps for the main window: NMax drawing migration,
 * title OCR, the repeating simple sketch dialog, the survey returns boundary step, and applying or
 * saving traverse editor results. Most steps work on a CadOpenDocument and store their outcome in
 * its NodSidecarData. They log lines through CommandLineService, refresh the document and view,
 * and request a redraw. Each path finishes by invoking commandCompleted, and early exits do this
 * too. The sketch loop keeps isLoading from one dialog to the next and clears closedPolylineCache
 * when it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using App.LotAdjustment;
using Boundary;
using Collections;
using Localization;
using Subdivision;
using GalriNor.App.CAD.Commands;
using GalriNor.App.CAD.Services;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Survey;
using TiePoints;

namespace GalriNor.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
	/// <summary>
	/// Migrates the drawing, records the outcome and its counters in the sidecar, then logs and
	/// shows a summary; early exits leave the drawing unchanged.
	/// </summary>
	private async Task ProcessMigrationAsync(CadOpenDocument document, MigrateToSeltaNoDialogResult result)
	{
		// Conversion type None is only reported to the user and ends the command before the drawing
		// or the sidecar is touched.
		if (result.ConversionType == NMaxConversionType.None)
		{
			CommandLineService.Record(StringTable.FFS());
			await ShowMessageAsync(StringTable.avV(), StringTable.FFs());
			commandCompleted?.Invoke();
			return;
		}
		// Converting an existing traverse needs a back-sight point, so without one the command is
		// reported and ended before migration.
		if (result.ConvertExistingTraverse && !result.HasBackSightPoint)
		{
			CommandLineService.Record(StringTable.FFT());
			await ShowMessageAsync(StringTable.avV(), StringTable.FFt());
			commandCompleted?.Invoke();
			return;
		}
		// FilePath is used unless it is null, empty or whitespace, in which case the bridge source
		// path is used.
		string sourceFilePath = ((!string.IsNullOrWhiteSpace(document.FilePath)) ? document.FilePath : document.BridgeSourceFilePath);
		NMaxMigrationResult nMaxMigrationResult = new NMaxMigrator().MigrateDrawing(Engine, document.NodSidecarData, result.ConversionType, result.ConvertExistingTraverse, sourceFilePath);
		// A failed migration still writes its status, message and counters to the sidecar; only
		// the status value differs.
		Dictionary<string, string> dictionary = BuildMigrationSidecarValues(result, nMaxMigrationResult.Success ? StringTable.FFu() : StringTable.FFU());
		dictionary[StringTable.ETh()] = nMaxMigrationResult.Message;
		// Counters are formatted with the invariant culture, so the stored text does not depend on
		// the user's locale.
		dictionary[StringTable.FFV()] = nMaxMigrationResult.Stats.ConvertedEntities.ToString(CultureInfo.InvariantCulture);
		dictionary[StringTable.FFv()] = nMaxMigrationResult.Stats.XDataUpdated.ToString(CultureInfo.InvariantCulture);
		dictionary[StringTable.FFW()] = nMaxMigrationResult.Stats.LayersNormalized.ToString(CultureInfo.InvariantCulture);
		dictionary[StringTable.FFw()] = nMaxMigrationResult.Stats.EntitiesNormalized.ToString(CultureInfo.InvariantCulture);
		dictionary[StringTable.FFX()] = nMaxMigrationResult.Stats.TraverseStationsCreated.ToString(CultureInfo.InvariantCulture);
		dictionary[StringTable.FFx()] = nMaxMigrationResult.Stats.TraverseLinesConverted.ToString(CultureInfo.InvariantCulture);
		dictionary[StringTable.FFY()] = nMaxMigrationResult.Stats.TitleBlockValuesSaved.ToString(CultureInfo.InvariantCulture);
		SidecarStore.StoreValueSet(document.NodSidecarData, StringTable.Ehi(), dictionary, true);
		// The engine is marked dirty after the sidecar write, so the stored values count as an
		// unsaved change before the document and view are refreshed.
		Engine.MarkDirty();
		documentService.RefreshActiveDocument();
		RefreshViewState();
		redrawRequested?.Invoke();
		string text = ((result.ConversionType == NMaxConversionType.ConsolidationSubdivision) ? StringTable.BdB() : StringTable.BdA());
		CommandLineService.Record(StringTable.FFy() + text + StringTable.ESh());
		CommandLineService.Record(StringTable.Fes() + nMaxMigrationResult.Message);
		// Blank stats messages are skipped in the log.
		foreach (string item in nMaxMigrationResult.Stats.Messages.Where((string message) => !string.IsNullOrWhiteSpace(message)))
		{
			CommandLineService.Record(StringTable.Fes() + item);
		}
		string text2 = nMaxMigrationResult.Message;
		// The dialog text is the main message, a blank line, then each non-blank message on its
		// own line; for example "Done" with ["a", "", "b"] gives "Done", blank, "a", "b".
		if (nMaxMigrationResult.Stats.Messages.Count > 0)
		{
			text2 = text2 + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, nMaxMigrationResult.Stats.Messages.Where((string message) => !string.IsNullOrWhiteSpace(message)));
		}
		await ShowMessageAsync(StringTable.avV(), text2);
		commandCompleted?.Invoke();
	}

	/// <summary>
	/// Without an open document this returns a failed result and never starts OCR;
	/// renderedPagePaths, which may be null, goes to the service unchanged.
	/// </summary>
	private async Task<OneProcessWorkflowTitleOcrRunResult> TryRunOneProcessWorkflowTitleOcrAsync(IReadOnlyList<string>? renderedPagePaths)
	{
		if (documentService.OpenDocuments.Count == 0)
		{
			return OneProcessWorkflowTitleOcrRunResult.CreateFailed(StringTable.FFZ(), null, 0, 0, StringTable.Bqh());
		}
		try
		{
			// OCR progress lines are passed to RecordTitleOcrProgress; Progress<T> posts them to the
			// context that was current when it was created.
			Progress<string> progress = new Progress<string>(RecordTitleOcrProgress);
			// The default cancellation token means nothing here can cancel the OCR run.
			OneProcessWorkflowTitleOcrRunResult oneProcessWorkflowTitleOcrRunResult = await new OneProcessWorkflowTitleOcrService(null, null).RunOcrAsync(renderedPagePaths, progress, default);
			CommandLineService.Record(oneProcessWorkflowTitleOcrRunResult.Message);
			return oneProcessWorkflowTitleOcrRunResult;
		}
		catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException || ex2 is HttpRequestException || ex2 is TaskCanceledException || ex2 is InvalidOperationException)
		{
			string text = StringTable.FFz() + ex2.Message;
			CommandLineService.Record(text);
			return OneProcessWorkflowTitleOcrRunResult.CreateFailed(text, null, 0, 0, StringTable.Bqh());
		}
	}

	/// <summary>
	/// Shows the simple sketch dialog for whichever document is active, again and again, until it
	/// is closed, a sketch is not confirmed, or no document is left open.
	/// </summary>
	private async Task AdvanceCombinedOneProcessWorkflowAsync()
	{
		if (documentService.OpenDocuments.Count == 0)
		{
			CommandLineService.Record(StringTable.FfA());
			commandCompleted?.Invoke();
			return;
		}
		do
		{
			CadOpenDocument document = documentService.ActiveDocument;
			SimpleSketchDialogViewModel dialogViewModel = new SimpleSketchDialogViewModel(document.NodSidecarData, isLoading);
			SimpleSketchDialogResult cadSimpleSketchDialog = await ShowSimpleSketchDialogAsync(dialogViewModel);
			// The auto-sketch choice is kept in isLoading and passed to the next dialog.
			isLoading = dialogViewModel.IsAutoSketch;
			if (cadSimpleSketchDialog == null || cadSimpleSketchDialog.Action == SimpleSketchDialogAction.Close)
			{
				// The closed-polyline cache is cleared only when the dialog is closed or returns
				// null, not when confirmation fails.
				closedPolylineCache.Clear();
				CommandLineService.Record(StringTable.Ffa());
				commandCompleted?.Invoke();
				break;
			}
			if (!(await ConfirmSimpleSketchAsync(document, cadSimpleSketchDialog)))
			{
				RefreshViewState();
				commandCompleted?.Invoke();
				break;
			}
		}
		while (documentService.OpenDocuments.Count > 0);
	}

	private async Task<SurveyReturnsChildWorkflowResult> RunSurveyReturnsWorkflow(CadOpenDocument document, SurveyReturnsRequest initialRequest, SurveyReturnsDialogViewModel dialogHost)
	{
		// The survey returns record is written before the boundary dialog opens, so it is kept
		// even if that dialog is cancelled.
		WriteSurveyReturnsRecord(document, initialRequest);
		CommandLineService.Record(StringTable.FfB());
		BoundaryTechDescService localService = new BoundaryTechDescService();
		TechDescBoundaryDialogViewModel viewModel = new TechDescBoundaryDialogViewModel(document, localService);
		TechDescBoundaryDialogResult? result = await dialogHost.ShowTechDescBoundaryDialogAsync(viewModel);
		if (result is null)
		{
			CommandLineService.Record(StringTable.CXT());
			RefreshViewState();
			return new SurveyReturnsChildWorkflowResult(false, StringTable.Ffb());
		}
		string message;
		bool changed;
		try
		{
			// The three explicit actions always count as a change; any other action syncs the
			// boundaries and reports a change only if the engine is dirty afterwards.
			switch (result.Action)
			{
				case TechDescBoundaryDialogAction.PickOnScreen:
					message = viewModel.StatusText;
					changed = true;
					break;
				case TechDescBoundaryDialogAction.BuildSurveyReticule:
					message = localService.ApplyBoundaryRequest(document, result.Request);
					changed = true;
					break;
				case TechDescBoundaryDialogAction.UseCurrentBoundary:
					message = localService.ClearBoundaryData(document);
					changed = true;
					break;
				default:
					message = localService.SyncBoundaries(document);
					changed = document.Engine.IsDirty;
					break;
			}
			CommandLineService.Record(message);
		}
		catch (Exception ex)
		{
			string message2 = StringTable.FfC() + ex.Message;
			CommandLineService.Record(message2);
			RefreshViewState();
			return new SurveyReturnsChildWorkflowResult(false, message2);
		}
		RefreshViewState();
		redrawRequested?.Invoke();
		// The active document is refreshed only when something changed, while the view and redraw
		// are always refreshed.
		if (changed)
		{
			documentService.RefreshActiveDocument();
		}
		return new SurveyReturnsChildWorkflowResult(changed, message + StringTable.Ffc());
	}

	/// <summary>
	/// Writes the traverse sidecar under the given label, logs it, shows the message, and ends the
	/// command.
	/// </summary>
	private async Task WriteSidecarAsync(CadOpenDocument document, TraverseEditorDialogResult dialogResult, string editorLabel, string message)
	{
		WriteTraverseSidecar(document, dialogResult, editorLabel);
		CommandLineService.Record(StringTable.FfD() + editorLabel + StringTable.aRH());
		await ShowMessageAsync(StringTable.aXZ(), message);
		commandCompleted?.Invoke();
	}

	private async Task ApplyTraverseResultAsync(CadOpenDocument document, TraverseEditorDialogResult dialogResult)
	{
		// The traverse sidecar is written before drawing, so a state is saved even if BuildTraverseDrawing
		// throws; each outcome below writes it again with its own label.
		WriteTraverseSidecar(document, dialogResult, StringTable.Ffd());
		TraverseEditorDrawResult drawResult = traverseDrawingBuilder.BuildTraverseDrawing(Engine, document.NodSidecarData, dialogResult.Snapshot);
		// A failed drawing saves the sidecar under a failure label, then logs and shows the
		// builder's message.
		if (!drawResult.Success)
		{
			WriteTraverseSidecar(document, dialogResult, StringTable.FfE());
			CommandLineService.Record(StringTable.FfD() + drawResult.Message);
			await ShowMessageAsync(StringTable.aXZ(), drawResult.Message);
			commandCompleted?.Invoke();
			return;
		}
		WriteTraverseSidecar(document, dialogResult, StringTable.FFj());
		documentService.RefreshActiveDocument();
		RefreshViewState();
		redrawRequested?.Invoke();
		// Scales are logged with the invariant culture.
		CommandLineService.Record(StringTable.eue() + drawResult.PlottingScale.ToString(CultureInfo.InvariantCulture));
		CommandLineService.Record(StringTable.euF() + drawResult.TraverseLineTypeScale.ToString(CultureInfo.InvariantCulture));
		CommandLineService.Record(drawResult.Message);
		commandCompleted?.Invoke();
	}

	/// <summary>
	/// Saves the traverse dialog result and, when needed, starts the matching interactive command;
	/// SetAlongBoundary is checked first, so it wins over PickOnScreen.
	/// </summary>
	private async Task SaveTraverseResultAsync(CadOpenDocument document, TraverseEditorDialogResult dialogResult)
	{
		if (dialogResult.Snapshot.SetAlongBoundary)
		{
			WriteTraverseSidecar(document, dialogResult, StringTable.Ffe());
			CommandLineService.Record(StringTable.FfF());
			// The path falls back only when FilePath is null, not when it is blank. The callback
			// runs later, when the interactive command finishes.
			cadInputController.StartCommand(new TraverseEditorSetAlongBoundaryCommand(Engine, document.NodSidecarData, CommandLineService, settingAlongBoundaryExporter, document.FilePath ?? document.BridgeSourceFilePath, delegate(TraverseEditorSetAlongBoundaryResult r)
			{
				HandleSetAlongBoundaryResult(document, dialogResult, r);
			}, false), CadToolKind.Text, false);
			// commandCompleted fires as soon as the command has started, before its callback has
			// produced a result.
			commandCompleted?.Invoke();
		}
		else if (!dialogResult.Snapshot.PickOnScreen)
		{
			// Without set-along-boundary or pick-on-screen, only the sidecar is saved and no
			// drawing command starts.
			WriteTraverseSidecar(document, dialogResult, StringTable.FfH());
			CommandLineService.Record(StringTable.Ffh());
			commandCompleted?.Invoke();
		}
		else if (TryValidateTraverseSnapshot(dialogResult.Snapshot, out var error))
		{
			WriteTraverseSidecar(document, dialogResult, StringTable.FfG());
			CommandLineService.Record(StringTable.Ffg());
			cadInputController.StartCommand(new TraverseEditorPickOnScreenCommand(Engine, document.NodSidecarData, CommandLineService, traverseDrawingBuilder, dialogResult.Snapshot, delegate(TraverseEditorPickOnScreenResult r)
			{
				HandlePickOnScreenResult(document, r);
			}), CadToolKind.Boolean, false);
			commandCompleted?.Invoke();
		}
		else
		{
			// A snapshot that fails validation is saved under its own label, and the validation
			// error is logged and shown.
			WriteTraverseSidecar(document, dialogResult, StringTable.Fff());
			CommandLineService.Record(StringTable.FfD() + error);
			await ShowMessageAsync(StringTable.aXZ(), error);
			commandCompleted?.Invoke();
		}
	}
}
