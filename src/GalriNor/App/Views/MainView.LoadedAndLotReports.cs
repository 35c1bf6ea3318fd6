/*
 * Wires the main view's startup and opens its lot-report and table-creation dialogs, with small
 * helpers for focus and scrolling. OnLoaded re-subscribes back-navigation, stylus, picker-panel
 * and window events, hooks buttons and editable controls, schedules command-box focus and only
 * then awaits a reload. Each dialog method branches on IsMobileEnvironment: on mobile it points
 * the view model's request callbacks at this view's prompts and hosts the content in an in-view
 * dialog, otherwise it opens a window owned by DialogOwner. A nested row type formats cloud items
 * for a list, and a nested handler maps report-completion actions onto callbacks and file-open
 * results.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CloudSync2;
using Core;
using Localization;
using Platform;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.UI;
using GalriNor.App.ViewModels;
using Workflows;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private Task<string> PickFilePathAsync(string initialPath)
    {
        // The initial path is shown as editable text, so the returned string is whatever the user
        // typed, not a path checked against the file system.
        return PromptForTextAsync(initialPath, StringTable.vP());
    }

    private void ScrollBothViewersToBottom()
    {
        ScrollToBottom(LeftScrollViewer);
        ScrollToBottom(RightScrollViewer);
    }

    private void FocusCommandBox()
    {
        // While the overlay canvas is shown, focus stays where it is and the cursor is not
        // recentred.
        if (OverlayCanvas.IsVisible)
            return;

        var commandManager = ViewModel?.CommandManager;
        // The cursor is recentred only for a plain point prompt; during object selection,
        // single-object picking or window picking it stays where the user put it.
        if (commandManager != null && commandManager.IsAwaitingCommandPoint && !commandManager.IsSelectingObjects &&
            !commandManager.IsPickingObject && !commandManager.IsPickingWindow)
        {
            cadCanvas.RecenterCursor();
        }

        TextBox commandBox = (ViewModel?.IsCommandPanelDockedRight ?? false) ? DockedCommandBox : FloatingCommandBox;
        // The flag is raised before Focus so handlers fired by the focus change can tell they come
        // from this activation; it is cleared here only when raw input is awaited and the keypad
        // opens.
        isActivating = true;
        commandBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        // Putting the caret after the last character lets typing continue the existing text; an
        // empty or null text gives index 0.
        commandBox.CaretIndex = commandBox.Text?.Length ?? 0;
        if (IsAwaitingRawInput())
        {
            isActivating = false;
            virtualKeypad.Show();
            UpdateKeypadToggle();
        }
    }

    private async void SwitchProfileAndRedraw()
    {
        if (ViewModel is { } vm)
            await vm.SwitchProfileAsync(StringTable.aTw(), true);

        // The redraw runs even when there is no view model, so the canvas repaints either way.
        cadCanvas.InvalidateVisual();
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Each handler is removed before it is added, so a second Loaded event leaves exactly one
        // subscription instead of two.
        BackNavigation.BackRequested -= ConfirmExitAsync;
        BackNavigation.BackRequested += ConfirmExitAsync;
        InputEvents.HoverChanged -= QueueWorldPointer;
        InputEvents.HoverChanged += QueueWorldPointer;
        InputEvents.ButtonChanged -= HandleStylusButton;
        InputEvents.ButtonChanged += HandleStylusButton;
        InputEvents.EraserTouched -= HandleStylusEraser;
        InputEvents.EraserTouched += HandleStylusEraser;
        CustomPickerPanelHost.PanelOpened -= QueueControlRefresh;
        CustomPickerPanelHost.PanelOpened += QueueControlRefresh;
        CustomPickerPanelHost.PanelClosing -= ReleaseKeypadTarget;
        CustomPickerPanelHost.PanelClosing += ReleaseKeypadTarget;

        if (TopLevel.GetTopLevel(this) is Window window)
        {
            window.Deactivated -= OnRepeatStopRequested;
            window.Deactivated += OnRepeatStopRequested;
        }

        AttachButtonHandlers(this);
        HookEditableDescendants(this);
        ScheduleCommandBoxFocus();
        // The format panel is marked open before the reload so the reload sees that state.
        isFormatPanelOpen = true;
        await ReloadAsync();
    }

    /// <summary>
    /// The mobile panels hand text here (report text, a validation message, a created file's
    /// path); it is shown in a message dialog.
    /// </summary>
    private Task HandleMessageAsync(string message)
    {
        return ShowMessageAsync(StringTable.SituationNote(), message);
    }

    private async Task<bool> ShowLotReportViewerDialogAsync(LotReportComplexResultantViewerDialogViewModel vm)
    {
        if (IsMobileEnvironment())
        {
            // On mobile the report is hosted as a panel, and its copy, save, find, print and
            // suggestion requests are routed to this view's dialogs and prompts instead of desktop
            // windows.
            var host = new BalanceResultantAreasPanel(vm);
            vm.RequestCopyTextAsync = HandleMessageAsync;
            vm.RequestSaveReportAsync = PromptTimestampedNameAsync;
            vm.RequestFindTextAsync = PromptDefaultFolderAsync;
            vm.RequestSelectReportText = null;
            vm.RequestPrintReportAsync = PromptFileNameAsync;
            vm.RequestShowSuggestionsAsync = ShowLotSuggestionDialogAsync;

            // The close delegate is kept in a variable so the very same instance can be
            // unsubscribed from RequestClose when the dialog ends.
            Action? closeHandler = null;
            await ShowControlDialog<object>("Полигональ", host,
                close =>
                {
                    closeHandler = () => close(null!);
                    vm.RequestClose += closeHandler;
                },
                close =>
                {
                    if (closeHandler != null)
                        vm.RequestClose -= closeHandler;
                },
                new Size(975, 645), true, true, false, false);
            // Both branches return true, so callers cannot tell a dismissal from any other ending.
            return true;
        }

        await new BalanceResultantAreasDialog(vm).ShowDialog(DialogOwner);
        return true;
    }

    private async Task<bool> ShowLotReportDialogAsync(LotReportComplexDialogViewModel vm)
    {
        if (IsMobileEnvironment())
        {
            var host = new LotReportComplexPanel(vm);
            vm.RequestCopyTextAsync = HandleMessageAsync;
            vm.RequestSaveReportAsync = PromptTimestampedPathAsync;
            vm.RequestFindTextAsync = PromptDefaultPathAsync;
            // Unlike the viewer dialog, this panel supplies its own text selection for
            // RequestSelectReportText.
            vm.RequestSelectReportText = host.SelectReportText;
            vm.RequestPrintReportAsync = PromptFileNameAsync;

            await ShowControlMessageDialog("Справка. Триангуляция", host,
                close => vm.RequestClose += close,
                close => vm.RequestClose -= close,
                new Size(972, 628), true, true);
            return true;
        }

        await new LotReportComplexDialog(vm).ShowDialog(DialogOwner);
        return true;
    }

    private async Task<CreateTdTableComplexDialogResult> ShowTdTableDialogAsync(CreateTdTableComplexDialogViewModel vm)
    {
        if (IsMobileEnvironment())
        {
            var dialog = new CreateTdTableComplexDialog { DataContext = vm };
            // The result returned here is whatever value the view model passes to RequestClose.
            return await ShowWindowContentDialog<CreateTdTableComplexDialogResult>(StringTable.dnP(), dialog,
                close => vm.RequestClose += close,
                close => vm.RequestClose -= close,
                false, false);
        }

        return await new CreateTdTableComplexDialog(vm).ShowDialog<CreateTdTableComplexDialogResult>(DialogOwner);
    }

    private sealed class CloudProjectRow
    {
        public CloudProjectRow(CloudItemInfo project)
        {
            Project = project;
        }

        public CloudItemInfo Project { get; }

        public override string ToString()
        {
            // A missing modification time falls back to a localized placeholder; "g" gives the
            // short date and time in the current culture.
            var modified = Project.ModifiedAt?.ToLocalTime().ToString("g") ?? StringTable.dnM();
            // Bytes are divided by 1024 with one decimal, so 2560 bytes shows as 2.5 and 1000
            // bytes as 1.0.
            var sizeKb = Project.SizeBytes.HasValue
                ? $"{Project.SizeBytes.Value / 1024d:0.0} КБ"
                : StringTable.dnm();
            return $"{Project.Name}  |  {modified}  |  {sizeKb}  |  {Project.LocalStatus}";
        }
    }

    private sealed class AndroidReportCompletionLauncher : IReportCompletionHandler
    {
        private readonly TiePoints.IFileOpener fileOpener;
        private readonly Func<string, Task> copyTextHandler;
        private readonly Func<string, Task<ReportCompletionActionResult>> completionHandler;

        public AndroidReportCompletionLauncher(
            TiePoints.IFileOpener fileOpener,
            Func<string, Task> copyTextHandler,
            Func<string, Task<ReportCompletionActionResult>> completionHandler)
        {
            this.fileOpener = fileOpener;
            this.copyTextHandler = copyTextHandler;
            this.completionHandler = completionHandler;
        }

        public async Task<ReportCompletionActionResult> HandleShowAsync(string filePath)
        {
            // An empty or whitespace path fails at once, without calling the copy handler.
            if (string.IsNullOrWhiteSpace(filePath))
                return ReportCompletionActionResult.CreateFailure("Нет пути к созданному файлу.");

            var normalizedFilePath = filePath;
            try
            {
                // GetFullPath resolves a relative path against the current directory; if it throws
                // one of the listed path errors, the path is used as given.
                normalizedFilePath = Path.GetFullPath(filePath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                normalizedFilePath = filePath;
            }

            // The normalized path is handed to the copy handler, and success is reported once that
            // handler's task completes.
            await copyTextHandler(normalizedFilePath);
            return ReportCompletionActionResult.CreateSuccess("Открыто почтовое приложение для отправки созданного документа.");
        }

        public Task<ReportCompletionActionResult> HandleFolderAsync(string filePath)
        {
            // Folder requests are delegated unchanged to the completion callback passed in the
            // constructor.
            return completionHandler(filePath);
        }

        public async Task<ReportCompletionActionResult> HandleOpenAsync(string filePath)
        {
            FileOpenResult result = await fileOpener.OpenFileAsync(filePath);
            // The opener's message is carried into the result either way, so the user sees its own
            // success or error text.
            return result.Succeeded
                ? ReportCompletionActionResult.CreateSuccess(result.Message)
                : ReportCompletionActionResult.CreateFailure(result.Message);
        }
    }
}
