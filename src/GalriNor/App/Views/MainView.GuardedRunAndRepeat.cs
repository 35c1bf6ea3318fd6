/*
 * Wraps the view's file pickers, save dialogs, entity picking, press-and-hold repeat and image
 * export. When the keypad should show and ViewportBorder is visible, RunGuardedAsync hides that
 * overlay and the keypad, hands input back to the canvas, runs the operation, then restores the
 * saved overlay state in a finally block. ReadEntityAsync runs its picking through
 * RunGuardedAsync, then waits for the result placed in a TaskCompletionSource. RunRepeatAsync
 * drives a ButtonHighlightController through a timed highlight-then-repeat sequence.
 * SaveViewAsImageAsync asks for a path, fixes its extension and renders on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Localization;
using GalriNor.App.CAD.Entities;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
private async Task<string?> PickSavedPathAsync()
	{
		return await PickSingleFileAsync(new FilePickerOptions
		{
			Title = StringTable.dPC(),
			StartFolder = NoInitialFilePath(),
			FileTypeFilter = new string[1] { StringTable.aIz() },
			ShowPreview = false,
			AllowMultiple = false,
			RememberFolderSettingKey = StringTable.dPc(),
			FileTypeDisplayName = StringTable.aiA()
		});
	}
private async Task<string?> PickImportPathAsync()
	{
		return await PickSingleFileAsync(new FilePickerOptions
		{
			Title = StringTable.dPa(),
			StartFolder = NoInitialTitle(),
			FileTypeFilter = new string[2] { StringTable.bId(), StringTable.aIz() },
			ShowPreview = false,
			AllowMultiple = false,
			RememberFolderSettingKey = StringTable.dPB(),
			FileTypeDisplayName = StringTable.dPb()
		});
	}
private async Task<string?> PickDefaultSavePathAsync()
	{
		// The default kind C pairs with its filter; the b option carries an empty extension.
		return await ShowSaveAsFileDialogAsync(StringTable.dPD(), StringTable.dPd(), StringTable.dPd(), new List<SaveAsFileTypeOption>
		{
			new SaveAsFileTypeOption(SaveAsFileTypeKind.C, StringTable.dlS(), StringTable.aIz()),
			new SaveAsFileTypeOption(SaveAsFileTypeKind.b, StringTable.dls(), string.Empty)
		}, SaveAsFileTypeKind.C, StringTable.aIz(), true);
	}
private async Task<string?> PickOutputPathAsync(string fileName)
	{
		return await ShowSaveAsFileDialogAsync(StringTable.dPE(), fileName, StringTable.dPe(), new List<SaveAsFileTypeOption>
		{
			new SaveAsFileTypeOption(SaveAsFileTypeKind.f, StringTable.dog(), StringTable.bIJ()),
			new SaveAsFileTypeOption(SaveAsFileTypeKind.b, StringTable.dls(), string.Empty)
		}, SaveAsFileTypeKind.f, StringTable.bIJ(), true);
	}
private async Task<ScEntity?> ReadEntityAsync()
	{
		EntitySelectionContext context = new EntitySelectionContext();
		context.Owner = this;
		context.ViewModel = ViewModel;
		// With no view model, no picking starts and the caller gets null.
		if (context.ViewModel == null)
		{
			return null;
		}
		// RunContinuationsAsynchronously keeps the awaiting code from running inline inside
		// whatever call completes the source.
		context.ResultSource = new TaskCompletionSource<ScEntity>(TaskCreationOptions.RunContinuationsAsynchronously);
		// This await ends when picking finishes; the entity itself arrives through ResultSource on
		// the next line.
		await RunGuardedAsync(new Func<Task>(context.PickEntityAsync));
		return await context.ResultSource.Task;
	}
private async Task RunRepeatAsync(Button button, IPointer pointer, string label, CancellationToken cancellationToken)
	{
		ButtonHighlightController highlight = new ButtonHighlightController();
		highlight.CancelToken = cancellationToken;
		highlight.HighlightButton = button;
		highlight.Owner = this;
		highlight.Pointer = pointer;
		highlight.TargetId = label;
		try
		{
			try
			{
				// A hold released within 300 ms cancels here, so no highlight appears and no input
				// is sent.
				await Task.Delay(300, highlight.CancelToken);
				await Dispatcher.UIThread.InvokeAsync(new Action(highlight.ApplyHighlight));
				// Repeats begin about 500 ms after the press: 300 ms to highlight plus 200 ms
				// more.
				await Task.Delay(200, highlight.CancelToken);
				if (highlight.CancelToken.IsCancellationRequested)
				{
					return;
				}
				await Dispatcher.UIThread.InvokeAsync(new Func<Task>(highlight.RepeatSubmitInputAsync));
			}
			catch (OperationCanceledException)
			{
			}
		}
		finally
		{
			// Runs on completion and on cancellation; Remove just returns false if the class was
			// never added.
			await Dispatcher.UIThread.InvokeAsync(new Func<bool>(highlight.RemoveHighlight));
		}
	}
private async Task RunGuardedAsync(Func<Task> operation)
	{
		// Without the keypad overlay showing, the operation runs with no UI changes.
		if (!ShouldShowKeypad() || !ViewportBorder.IsVisible)
		{
			await operation();
			return;
		}
		// These values are captured so the finally block restores exactly what was there, not
		// defaults.
		bool overlayHitTest = ViewportBorder.IsHitTestVisible;
		bool contentHitTest = OverlayGrid.IsHitTestVisible;
		double contentOpacity = OverlayGrid.Opacity;
		bool inputHitTest = cadCanvas.IsHitTestVisible;
		isToolbarVisible = true;
		isOverlayDragging = false;
		ViewportBorder.IsVisible = false;
		ViewportBorder.IsHitTestVisible = false;
		activeInput = null;
		virtualKeypad.ReleaseTarget(null);
		virtualKeypad.Hide();
		UpdateKeypadToggle();
		SetOverlayDimmed(false);
		RestoreCanvasHitTest();
		cadCanvas.IsHitTestVisible = true;
		cadCanvas.InvalidateVisual();
		cadCanvas.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
		ScheduleCommandBoxFocus();
		// The finally block restores the overlay even if the operation throws.
		try
		{
			await operation();
		}
		finally
		{
			isToolbarVisible = false;
			isOverlayDragging = false;
			SetOverlayDimmed(true);
			OverlayGrid.Opacity = contentOpacity;
			OverlayGrid.IsHitTestVisible = contentHitTest;
			SuspendCanvasHitTest();
			cadCanvas.IsHitTestVisible = inputHitTest;
			ViewportBorder.IsVisible = true;
			ViewportBorder.IsHitTestVisible = overlayHitTest;
			cadCanvas.InvalidateVisual();
			// Focus is posted rather than applied now, so it runs later at Render priority.
			Dispatcher.UIThread.Post(FocusContentHost, DispatcherPriority.Render);
		}
	}
private async Task ReloadAsync()
	{
		// Setting isParagraphFormatVisible before the awaits makes the three steps run once;
		// overlapping calls skip them.
		if (isFormatPanelOpen && !isParagraphFormatVisible && ViewModel is MainWindowViewModel viewModel)
		{
			isParagraphFormatVisible = true;
			await viewModel.CheckLicenseReminderAsync();
			await MigratePublicSupportFiles();
			await RequestAndroidPermissionsAsync();
		}
	}
private async Task<string?> SaveViewAsImageAsync(string fileName)
	{
		SaveTargetContext context = new SaveTargetContext();
		context.View = this;
		string filePath = await ShowSaveAsFileDialogAsync(StringTable.dPF(), fileName, StringTable.dPf(), new List<SaveAsFileTypeOption>
		{
			new SaveAsFileTypeOption(SaveAsFileTypeKind.F, StringTable.dPG(), StringTable.ahu()),
			new SaveAsFileTypeOption(SaveAsFileTypeKind.b, StringTable.dls(), string.Empty)
		}, SaveAsFileTypeKind.F, StringTable.ahu(), true);
		context.FilePath = filePath;
		// A cancelled dialog yields an empty or null path and nothing is saved.
		if (string.IsNullOrWhiteSpace(context.FilePath))
		{
			return null;
		}
		// A name without an extension gets the expected one appended; a different extension is
		// replaced.
		if (!Path.GetExtension(context.FilePath).Equals(StringTable.ahu(), StringComparison.OrdinalIgnoreCase))
		{
			context.FilePath = Path.ChangeExtension(context.FilePath, StringTable.ahu());
		}
		// Rendering the view needs the UI thread, so it is marshalled there.
		await Dispatcher.UIThread.InvokeAsync(new Action(context.SaveViewAsBitmap));
		return context.FilePath;
	}

	/// <summary>
	/// One press-and-hold on a repeat button: the button is highlighted, then its key is sent
	/// again and again until the hold is cancelled.
	/// </summary>
	private sealed class ButtonHighlightController
	{
		public CancellationToken CancelToken;
		public Button HighlightButton = null!;
		public MainView Owner = null!;
		public IPointer Pointer = null!;
		public string TargetId = string.Empty;

		/// <summary>
		/// Adding the style class is what shows the highlight.
		/// </summary>
		internal void ApplyHighlight() => HighlightButton.Classes.Add(StringTable.aRP());

		internal async Task RepeatSubmitInputAsync()
		{
			// Each pass sends the key once, then waits 80 ms, so sends are spaced by 80 ms plus
			// the submit time.
			while (!CancelToken.IsCancellationRequested)
			{
				await Owner.SubmitInputAsync(TargetId);
				try
				{
					await Task.Delay(80, CancelToken);
				}
				catch (OperationCanceledException)
				{
					// Cancellation during the wait ends the loop quietly instead of throwing to
					// the caller.
					return;
				}
			}
		}

		internal bool RemoveHighlight() => HighlightButton.Classes.Remove(StringTable.aRP());
	}
}
