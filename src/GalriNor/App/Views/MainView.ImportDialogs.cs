/*
 * Opens this view's import and setup dialogs in one of two ways. On mobile, or for the survey
 * location picker when ShouldShowKeypad says so, each dialog's content is hosted in an in-view
 * panel through ShowControlDialog or ShowControlDialogWhenVisible. On desktop, it is shown as a
 * modal window owned by DialogOwner. Each hosted call passes a pair of lambdas that attach and
 * later detach the completion handler on the content's close event, plus a preferred size. The
 * awaited result is whatever the content reports on close, or null when nothing is reported.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Localization;
using Platform;
using GalriNor.App.Models;
using GalriNor.App.Models.Parcel;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Returns the chosen location, or null. The panel-or-window choice here is made by
    /// ShouldShowKeypad rather than IsMobileEnvironment, so it can differ from the other dialogs in
    /// this class.
    /// </summary>
    private async Task<SurveyLocationSelection?> SelectSurveyLocationAsync(SurveyInfoRecord info)
    {
        if (ShouldShowKeypad())
        {
            var geographicPanel = new GeographicLocationPanel(info);
            return await ShowControlDialogWhenVisible<SurveyLocationSelection?>(
                StringTable.SurveyInfoLocation(),
                geographicPanel,
                handler => geographicPanel.RequestClose += handler,
                handler => geographicPanel.RequestClose -= handler,
                new Size(720, 450),
                true, true, false, false);
        }

        var dialog = new GeographicLocationDialog(info);
        return await ShowModalDialogAsync<SurveyLocationSelection?>(dialog, DialogOwner);
    }

    /// <summary>
    /// Completes with no result; callers only learn that the network dialog has been closed.
    /// </summary>
    private async Task ShowGnssNetworkDialogAsync(GnssNetworkViewModel viewModel)
    {
        var dialog = new GnssNetworkDialog(viewModel);
        if (IsMobileEnvironment())
        {
            // RequestClosePanel passes no value, so a wrapper that calls complete(null) is created
            // once and kept in this variable. The detach lambda then removes that same delegate
            // instance, which would not happen with a fresh lambda.
            Action? closePanelHandler = null;
            await ShowControlDialog<object?>(
                StringTable.GnssManageCorsNetwork(),
                dialog,
                complete =>
                {
                    closePanelHandler = () => complete(null);
                    dialog.RequestClosePanel += closePanelHandler;
                },
                _ => dialog.RequestClosePanel -= closePanelHandler,
                new Size(1280, 820),
                true, true, true);
            return;
        }
        // On desktop a plain Window is built around the same dialog control. Its starting width
        // equals MinWidth, so it cannot be narrowed below 1280. It can be shortened from 820 down
        // to 640.
        var desktopWindow = new Window
        {
            Title = StringTable.GnssManageCorsNetwork(),
            Width = 1280,
            Height = 820,
            MinWidth = 1280,
            MinHeight = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = dialog
        };
        void closeDesktopWindow()
        {
            desktopWindow.Close();
        }

        // Lets the embedded control close its host window.
        dialog.RequestClosePanel += closeDesktopWindow;
        try
        {
            await desktopWindow.ShowDialog(DialogOwner);
        }
        finally
        {
            // Detaching in finally runs even if ShowDialog throws, so the dialog keeps no delegate
            // pointing at the closed window.
            dialog.RequestClosePanel -= closeDesktopWindow;
        }
    }

    /// <summary>
    /// Closing is driven by the view model's RequestClose event, not the panel's. The desktop
    /// GridConvergenceDialog returns its own result from ShowDialog.
    /// </summary>
    private async Task<GridConvergenceDialogResult?> ShowGridConvergenceDialog(GridConvergenceDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            var panel = new GridConvergenceDialogContent(viewModel);
            return await ShowControlDialog<GridConvergenceDialogResult?>(
                StringTable.ContrastSolveDistance(),
                panel,
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                new Size(620, 530),
                true, true, false, false);
        }

        var dialog = new GridConvergenceDialog(viewModel);
        return await dialog.ShowDialog<GridConvergenceDialogResult?>(DialogOwner);
    }

    /// <summary>
    /// The view model is disposed in the finally block on both paths and on exceptions. Callers
    /// must not use it after this returns.
    /// </summary>
    private async Task<ImportDwgDxfDialogResult?> ShowImportDwgDxfDialogAsync(ImportDwgDxfDialogViewModel viewModel)
    {
        try
        {
            if (IsMobileEnvironment())
            {
                // Storage access is requested before the panel is built, so its browse callbacks
                // run after the request has finished.
                await StorageAccessHolder.Current.RequestStorageAccessAsync();
                var panel = new ImportDwgDxfDialogContent
                {
                    DataContext = viewModel,
                    BrowseCadFileAsync = PickImportDwgDxfFileAsync,
                    BrowseFileAsync = PickDwgDxfPathAsync,
                    BrowseFolderAsync = PickOpenScalcFolderAsync
                };
                return await ShowControlDialog<ImportDwgDxfDialogResult?>(
                    StringTable.ImportDwgDxf(),
                    panel,
                    handler => panel.RequestClose += handler,
                    handler => panel.RequestClose -= handler,
                    new Size(820, 540),
                    true, true, false);
            }
            var dialog = new ImportDwgDxfDialog(viewModel);
            return await dialog.ShowDialog<ImportDwgDxfDialogResult?>(DialogOwner);
        }
        finally
        {
            viewModel.Dispose();
        }
    }

    private async Task<ImportFieldDataDialogResult?> ShowImportFieldDataDialogAsync(ImportFieldDataDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            var panel = new ImportFieldDataPanel(viewModel);
            return await ShowControlDialog<ImportFieldDataDialogResult?>(
                StringTable.ImportFieldData(),
                panel,
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                new Size(489, 430),
                true, true, false, false);
        }

        var dialog = new ImportFieldDataDialog(viewModel);
        return await dialog.ShowDialog<ImportFieldDataDialogResult?>(DialogOwner);
    }

    /// <summary>
    /// Asked when the hosted import panel closes with unsaved edits: the same three choices as the
    /// desktop dialog's prompt. A dismissed prompt counts as Cancel.
    /// </summary>
    private async Task<ImportFileCloseDecision> ConfirmImportFileCloseAsync()
    {
        // Starts null and is filled only when the dialog host attaches its completion handler. A
        // button pressed before that is ignored because of the null-conditional invoke.
        Action<ImportFileCloseDecision?>? onChoice = null;
        var content = BuildChoiceLayout<ImportFileCloseDecision?>(
            null,
            StringTable.ImportFile(),
            [
                ("保存せずに終了", false, ImportFileCloseDecision.Close),
                ("保存して終了", true, ImportFileCloseDecision.Save),
                ("キャンセル", false, ImportFileCloseDecision.Cancel)
            ],
            decision => onChoice?.Invoke(decision));
        var result = await ShowControlDialogWhenVisible<ImportFileCloseDecision?>(
            StringTable.ImportFile(),
            content,
            handler => onChoice += handler,
            handler => onChoice -= handler,
            new Size(430, 180),
            true,
            true,
            false,
            false);
        return result ?? ImportFileCloseDecision.Cancel;
    }

    /// <summary>
    /// Returns the import result, or null if the dialog closes without one.
    /// </summary>
    private async Task<ImportFileDialogResult?> ShowImportFileDialogAsync(ImportFileDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            // On mobile the view model's file and close-confirmation requests are routed to this
            // view's pickers and to ConfirmImportFileCloseAsync. These delegates stay assigned
            // after the dialog returns.
            viewModel.RequestOpenTextFilePathAsync = () => PickImportPathAsync();
            viewModel.RequestSaveTextFilePathAsync = () => PickDefaultSavePathAsync();
            viewModel.RequestCloseDecisionAsync = () => ConfirmImportFileCloseAsync();
            ImportFileDialogContent panel = new ImportFileDialogContent(viewModel)
            {
                PickImagesAsync = PickMultipleFilesAsync,
                PickDataSourceFileAsync = () => PickSavedPathAsync()
            };
            // Kept in a variable so the finally block removes exactly this handler. Status
            // messages are forwarded only while the panel is open.
            Action<string?, string> messageHandler = (title, message) => RelayStatusMessage(title, message);
            viewModel.MessageRequested += messageHandler;
            try
            {
                return await ShowControlDialog<ImportFileDialogResult?>(
                    StringTable.ImportFile(),
                    panel,
                    handler => viewModel.RequestClose += handler,
                    handler => viewModel.RequestClose -= handler,
                    new Size(934, 684),
                    true, true, false, false);
            }
            finally
            {
                viewModel.MessageRequested -= messageHandler;
            }
        }

        var dialog = new ImportFileDialog(viewModel);
        // Attached before ShowDialog so it is registered before the window opens.
        AttachOpenedHandler(dialog);
        return await dialog.ShowDialog<ImportFileDialogResult?>(DialogOwner);
    }

    /// <summary>
    /// Returns the picked path, or null. The branch is inverted compared with the methods above:
    /// desktop uses the custom picker panel at 920 by 600, while mobile uses the preview dialog
    /// content.
    /// </summary>
    private async Task<string?> PickSingleFileAsync(FilePickerOptions options)
    {
        if (!IsMobileEnvironment())
        {
            return await CustomPickerPanelHost.PickFileAsync(this, options, null, 920, 600);
        }

        // Falls back to a new WindowsProjectStorageService when ViewModel or its
        // ProjectStorageService is null. The dialog view model then always receives a storage
        // service.
        var projectService = ViewModel?.ProjectStorageService ?? new Services.Project.WindowsProjectStorageService();
        // options.StartFolder is the initial folder, and the same options object is passed on to
        // the view model.
        var dialogViewModel = new OpenScalcPreviewDialogViewModel(options.StartFolder, null, null, projectService, options);
        var panel = new OpenScalcPreviewDialogContent
        {
            DataContext = dialogViewModel,
            BrowseFolderAsync = PickOpenScalcFolderAsync
        };

        return await ShowControlDialogWhenVisible<string?>(
            options.Title,
            panel,
            handler => panel.RequestClose += handler,
            handler => panel.RequestClose -= handler,
            new Size(820, 500),
            true, true, false, false);
    }

}
