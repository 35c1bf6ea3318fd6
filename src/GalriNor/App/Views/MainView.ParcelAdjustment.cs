/*
 * Opens parcel-adjustment, lot-suggestion and related dialogs for MainView, showing an embedded
 * panel when running on mobile and a modal window otherwise. Before the adjustment dialog appears,
 * its view model's request callbacks are pointed at methods here, so prompts and suggestion lists
 * come back through this view. Four methods with the 2 suffix just await the same-named method
 * without it.
 */
using Avalonia;
using Avalonia.Controls;
using Localization;
using ParcelImport;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
	private async Task<EditLotInfoDialogResult> ShowEditLotInfoDialogAsync2(EditLotInfoDialogViewModel dialog)
	{
		return await ShowEditLotInfoDialogAsync(dialog);
	}

	private async Task<LotInfoDialogResult> ShowLotInfoDialogAsync2(LotInfoDialogViewModel dialog)
	{
		return await ShowLotInfoDialogAsync(dialog);
	}

	private async Task<ExportSetoutPointsDialogResult> ShowExportSetoutPointsDialogAsync2(ExportSetoutPointsDialogViewModel dialog)
	{
		return await ShowExportSetoutPointsDialogAsync(dialog);
	}

	private async Task<bool> ShowAdjustParcelDialogAsync(AdjustParcelDialogViewModel dialog)
	{
		if (IsMobileEnvironment())
		{
			AdjustParcelPanel control = new AdjustParcelPanel(dialog);
			// On mobile the text and report requests get message-only prompts that return null,
			// and suggestions go to a separate dialog method.
			dialog.RequestFindTextAsync = PromptDefaultNameAsync;
			dialog.RequestPrintReportAsync = PromptFileNameAsync;
			dialog.RequestShowSuggestionsAsync = ShowResultantAreaSuggestionDialogAsync;
			// The handler is kept in a captured local so the unsubscribe delegate removes the
			// exact instance added; a fresh lambda there would not match and RequestClose would
			// stay subscribed.
			Action? closeHandler = null;
			await ShowControlDialogWhenVisible<object>(StringTable.df(), control, delegate(Action<object?> handler)
			{
				closeHandler = delegate
				{
					// Closing from the view model completes the dialog with a null result, which
					// is discarded.
					handler(null);
				};
				dialog.RequestClose += closeHandler;
			}, delegate(Action<object?> handler)
			{
				if (closeHandler != null)
				{
					dialog.RequestClose -= closeHandler;
				}
			}, new Size(1000.0, 800.0), true, true, false, false);
			// True is returned however the dialog closed, since no result is read.
			return true;
		}
		AdjustParcelDialog adjustParcelDialog = new AdjustParcelDialog(dialog);
		// The view model's suggestion request is routed through this handler, which is given both
		// the view model and the window.
		ResultantAreaSuggestionHandler suggestionHandler = new ResultantAreaSuggestionHandler { ViewModel = dialog, Dialog = adjustParcelDialog };
		dialog.RequestShowSuggestionsAsync = async (IReadOnlyList<AdjustmentSuggestion> suggestions) => await suggestionHandler.ShowSuggestionDialog(suggestions);
		await adjustParcelDialog.ShowDialog(DialogOwner);
		return true;
	}

	private async Task<bool> ShowLotSuggestionDialogAsync(ResultantLotSuggestionDialogViewModel lotSuggestion)
	{
		ResultantLotSuggestionPanel resultantLotSuggestionPanel = new ResultantLotSuggestionPanel(lotSuggestion);
		bool? flag = await ShowControlDialog<bool>(StringTable.dnq(), resultantLotSuggestionPanel, delegate(Action<bool> handler)
		{
			lotSuggestion.RequestClose += handler;
		}, delegate(Action<bool> handler)
		{
			lotSuggestion.RequestClose -= handler;
		}, null, false, false, false);
		// A null dialog result maps to false.
		return flag.GetValueOrDefault();
	}

	private async Task<TinSectionDialogResult> ShowTinSectionDialogAsync2(TinSectionDialogViewModel dialog)
	{
		return await ShowTinSectionDialogAsync(dialog);
	}

	private async Task<string?> PromptDefaultNameAsync()
	{
		// Shows a fixed message and returns null, so the caller receives no name.
		await ShowMessageAsync(StringTable.dnp(), StringTable.dnQ());
		return null;
	}

	private async Task<string?> PromptFileNameAsync(string text)
	{
		// Like the method above, the result is null after the message.
		await ShowMessageAsync(StringTable.dnp(), StringTable.dnQ());
		return null;
	}

	private async Task CloseOverlayAsync()
	{
		// Refreshes only when a view model is attached; awaiting the completed task finishes
		// synchronously.
		ViewModel?.RefreshViewState();
		await Task.CompletedTask;
	}
}
