/*
 * Opens the modal dialogs that MainView uses for browsing drawing folders, drawing units, lot
 * data, point labels, confirming crack display, editing text and a save prompt with a countdown.
 * Most methods check IsMobileEnvironment(): on desktop they show a Window modally over
 * DialogOwner, and on mobile they host a control through ShowControlDialog. ShowControlDialog
 * receives a pair of delegates that attach and detach its close handler. The result comes back as
 * the awaited task value, either from the view model's RequestClose or from a local callback.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform;
using App.BluetoothTransfer;
using GalriNor.App.CAD.Entities;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services;
using GalriNor.App.Services.Project;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private async Task<DrawingDirectoryBrowserResult> ShowDrawingDirectoryBrowserAsync(string startDirectory)
    {
        // Falls back to a new WindowsProjectStorageService when there is no ViewModel or it has no
        // storage service.
        IProjectStorageService storageService = ViewModel?.ProjectStorageService ?? new WindowsProjectStorageService();
        DrawingDirectoryBrowserViewModel browserViewModel = new(startDirectory, new ProjectFileBrowser(storageService));
        // The prompt answers with the new folder's full path; the browser takes the folder's name.
        Func<string?, Task<string?>> requestNewFolderName = async initialName => System.IO.Path.GetFileName(await PromptNewFolderNameAsync(browserViewModel.CurrentFolder, initialName ?? string.Empty));
        DrawingDirectoryBrowserContent content = new()
        {
            DataContext = browserViewModel,
            RequestNewFolderNameAsync = requestNewFolderName
        };

        // On mobile, the browser's RequestClose event is wired to ShowControlDialog through the
        // add and remove lambdas, so the dialog unsubscribes when it closes.
        if (IsMobileEnvironment())
        {
            return await ShowControlDialog<DrawingDirectoryBrowserResult>(
                "瀏覽圖檔目錄",
                content,
                handler => browserViewModel.RequestClose += handler,
                handler => browserViewModel.RequestClose -= handler,
                new Size(860, 560),
                true,
                true,
                false);
        }

        // The content above answers the view model's requests while it holds it, from outside
        // any window here; the dialog's own content answers them instead.
        content.DataContext = null;
        // The desktop dialog gets the same view model and the same folder-name delegate, so new
        // folders are still created under browserViewModel.CurrentFolder.
        return await new DrawingDirectoryBrowserDialog(browserViewModel, requestNewFolderName)
            .ShowDialog<DrawingDirectoryBrowserResult>(DialogOwner);
    }

    private async Task<CadDrawingUnitsSettings> ShowDrawingUnitsDialogAsync(DrawingUnitsDialogViewModel dialogViewModel)
    {
        return await new DrawingUnitsDialog(dialogViewModel).ShowDialog<CadDrawingUnitsSettings>(DialogOwner);
    }

    private async Task<EditLotInfoDialogResult> ShowEditLotInfoDialogAsync(EditLotInfoDialogViewModel viewModel)
    {
        // Desktop returns straight from the window. Mobile hosts the same view model in
        // EditLotInfoDialogContent and closes it on RequestClose.
        if (!IsMobileEnvironment()) return await new EditLotInfoDialog(viewModel).ShowDialog<EditLotInfoDialogResult>(DialogOwner);
        EditLotInfoDialogContent content = new(viewModel);
        return await ShowControlDialog<EditLotInfoDialogResult>(
            "宗地資料",
            content,
            handler => viewModel.RequestClose += handler,
            handler => viewModel.RequestClose -= handler,
            new Size(392, 274),
            true,
            true,
            false,
            false);
    }

    private async Task<bool> ShowEditPointLabelsDialogAsync(EditPointLabelsDialogViewModel viewModel)
    {
        if (!IsMobileEnvironment())
        {
            EditPointLabelsDialog dialog = new(viewModel);
            // On desktop the colour picker is owned by the point-label dialog itself, so it opens
            // above that dialog rather than above the main owner.
            viewModel.SelectColorIndexAsync = index => ShowIntDialogInOwnerAsync(index, dialog);
            return await dialog.ShowDialog<bool>(DialogOwner);
        }

        EditPointLabelsAndroidPanel panel = new(viewModel);
        // The mobile panel is not a Window, so the colour picker is owned by DialogOwner instead.
        viewModel.SelectColorIndexAsync = index => ShowIntDialogInOwnerAsync(index, DialogOwner);
        bool? result = await ShowControlDialog<bool>(
            "編輯點標籤",
            panel,
            handler => viewModel.RequestClose += handler,
            handler => viewModel.RequestClose -= handler,
            new Size(542, 329),
            true,
            true,
            false,
            false);
        // A null result from the hosted dialog counts as false.
        return result.GetValueOrDefault();
    }

    private async Task<bool> ConfirmCrackVisibilityAsync()
    {
        string title = "顯示裂縫與偏差量";
        string message = "此工程案件含裂縫確認資料，確定後會顯示裂縫與偏差量，其他圖案線條將會暫時透明以方便確認。請先於畫面上的符號或線條上點擊，畫面中其他圖形將視為透明功能暫時失效（不會消失），防止誤觸而更動成果。觀測線會顯示在參考線上。";
        if (IsMobileEnvironment())
        {
            // closeCallback stays null until ShowControlDialog's subscribe lambda assigns its
            // handler, and the unsubscribe lambda clears it. Because the buttons call it through
            // ?., a click outside that span does nothing.
            Action<bool?> closeCallback = null;
            Control sheet = BuildChoiceLayout<bool>(
                null,
                message,
                [("確定", true, true), ("離開", false, false)],
                value => closeCallback?.Invoke(value));
            bool? result = await ShowControlDialog<bool?>(
                title,
                sheet,
                handler => closeCallback = handler,
                _ => closeCallback = null,
                SmallDialogSize,
                true,
                true,
                false,
                false);
            // A dismissal that yields null is treated as not confirmed.
            return result.GetValueOrDefault();
        }

        Window confirmWindow = new()
        {
            Title = title,
            Width = 380,
            Height = 170,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        TextBlock content = new()
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Classes = { "BylawToolbarLabel" },
            FontSize = 13
        };

        Button confirmButton = CreateDialogButton("確定", true, 86);
        // The value passed to Close becomes the ShowDialog result. Closing from the title bar
        // returns default(bool), which is false.
        confirmButton.Click += (_, _) => confirmWindow.Close(true);

        Button cancelButton = CreateDialogButton("離開", false, 86);
        cancelButton.Click += (_, _) => confirmWindow.Close(false);

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { confirmButton, cancelButton }
        };

        // The text takes the star row and fills the space, while the buttons take the Auto row.
        // Children default to row 0, which is why buttons is moved to row 1 below.
        Grid root = new()
        {
            Margin = new Thickness(16),
            RowDefinitions = RowDefinitions.Parse("*,Auto"),
            Children = { content, buttons }
        };

        Grid.SetRow(buttons, 1);
        confirmWindow.Content = root;

        return await confirmWindow.ShowDialog<bool>(DialogOwner);
    }

    private async Task<MTextEditorResult> ShowMTextEditorAsync(ScText text)
    {
        var bounds = text.GetBounds();
        bool isMText = text is ScMText;
        // MText keeps its stored Width. Plain text uses the larger of its bounds width and four
        // times its text height: with height 2.5 and bounds width 6, that is max(6, 10) = 10.
        float width = isMText && text is ScMText mText
            ? mText.Width
            : MathF.Max(bounds.Width, text.Height * 4f);
        // MText uses at least three text heights. Plain text gets a single-line box of 1.6 times
        // the height, so height 2.5 gives 4.
        float height = isMText
            ? MathF.Max(bounds.Height, text.Height * 3f)
            : text.Height * 1.6f;
        // Plain text has its editor anchored at the top-left corner of its bounds with z set to 0,
        // while MText keeps its own insertion point.
        var insertionPoint = isMText ? text.InsertionPoint : new ScPoint(bounds.Left, bounds.Top, 0f);
        return await BeginMTextEditAsync(insertionPoint, width, height, text.Text, isMText, text, null);
    }

    private async Task<SaveChangesChoice> DispatcherSaveChoiceDialogAsync()
    {
        // The delay is truncated to whole seconds, so 90.7 s starts the countdown at 90.
        // BuildMessage and OnCountdownTick both capture this local, so each tick changes what the
        // next message shows.
        int secondsRemaining = (int)AutoHideDelay.TotalSeconds;
        string BuildMessage()
        {
            return $"手機/平板建檔若逾郵件回傳兩到三分鐘，畫面會回到圖層編輯頁。若 GPS 衛星傳輸站忙碌或超時，請再按一次作工程品管資料檢視。等待程式最多 {secondsRemaining} 秒，這段等候作業量估計因地部落及分割宗地數量而定，系統只保留給未跑完的檢查時間。";
        }

        TextBlock messageText = new()
        {
            Text = BuildMessage(),
            TextWrapping = TextWrapping.Wrap,
            Classes = { "BylawToolbarLabel" },
            FontSize = 12
        };

        void OnCountdownTick()
        {
            // The count is clamped at 0, so the timer can keep ticking after it runs out while the
            // message stays at 0.
            secondsRemaining = Math.Max(0, secondsRemaining - 1);
            messageText.Text = BuildMessage();
        }

        if (IsMobileEnvironment())
        {
            Action<SaveChangesChoice?> closeCallback = null;
            Control prompt = BuildSaveChangesPromptLayout("尚未儲存變更", messageText, choice => closeCallback?.Invoke(choice));
            // On mobile the timer starts before the prompt is shown and is stopped once the
            // awaited dialog returns, whatever the choice.
            DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (_, _) => OnCountdownTick();
            timer.Start();
            SaveChangesChoice? result = await ShowControlDialog<SaveChangesChoice?>(
                "郵件送出中",
                prompt,
                handler => closeCallback = handler,
                _ => closeCallback = null,
                SaveChangesDialogSize,
                true,
                true,
                false,
                false);
            timer.Stop();
            // A dismissal with no choice maps to SaveChangesChoice.Cancel.
            return result.GetValueOrDefault(SaveChangesChoice.Cancel);
        }

        Window dialog = new()
        {
            Title = "郵件送出中",
            Width = 460,
            Height = 200,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Each choice button closes the window with its SaveChangesChoice, and that choice becomes
        // the ShowDialog result.
        dialog.Content = BuildSaveChangesPromptLayout("尚未儲存變更", messageText, choice => dialog.Close(choice));
        DispatcherTimer countdownTimer = new()
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        countdownTimer.Tick += (_, _) => OnCountdownTick();
        // On desktop the countdown starts only when the window opens and stops when it closes, so
        // the timer does not run while the window is hidden.
        dialog.Opened += (_, _) => countdownTimer.Start();
        dialog.Closed += (_, _) => countdownTimer.Stop();
        return await dialog.ShowDialog<SaveChangesChoice>(DialogOwner);
    }
}
