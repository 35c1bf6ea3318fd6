/*
 * Provides the main view's file dialogs, each returning a chosen path or list of paths. Open
 * pickers build a FilePickerOptions with a title, a filter, a start folder and a remembered-folder
 * key, then pass it to PickSingleFileAsync or CustomPickerPanelHost. Image and session save paths
 * go through SaveImageAsync and ShowSaveAsFileDialogAsync instead. PickFilesAsync and
 * PickExportFileAsync check IsMobileEnvironment first; on mobile they host an
 * OpenScalcPreviewDialogContent in a control dialog rather than the picker panel.
 */
using Avalonia;
using Avalonia.Controls;
using ACadSharp.IO;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SkiaSharp;
using Platform;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    #region File pickers

    private async Task<string?> PickWorkingFileAsync()
    {
        // Each open picker uses its own RememberFolderSettingKey value, so the keys stay distinct
        // across the pickers here.
        var options = new FilePickerOptions { Title = "Open .scalc File", StartFolder = NoInitialTitle(), FileTypeFilter = ["SeltaNo Files (*.scalc)", "*.scalc"], ShowPreview = false, AllowMultiple = false, RememberFolderSettingKey = "LastOpenPersonalisedScalcFolder", FileTypeDisplayName = "SeltaNo Files" };
        return await PickSingleFileAsync(options);
    }

    private async Task<string?> PickPngSavePathAsync(string? initialFolder)
    {
        return await SaveImageAsync("Save Image", initialFolder, "PNG Image (*.png)");
    }

    private async Task<string?> PickDirectorFileAsync()
    {
        // This is the only picker here that sets AllowExternalFolderBrowse to false.
        var options = new FilePickerOptions { Title = "Open Director File", StartFolder = NoText(), FileTypeFilter = ["*.sdr"], ShowPreview = false, AllowMultiple = false, RememberFolderSettingKey = "LastOpenDirectorFileFolder", FileTypeDisplayName = "Director Files (*.sdr)", AllowExternalFolderBrowse = false };
        return await PickSingleFileAsync(options);
    }

    private async Task<IReadOnlyList<string>?> PickFilesAsync()
    {
        // AllowMultiple is true only in this picker, which matches its list return type.
        var options = new FilePickerOptions
        {
            Title = "Open CSV, NEZ, DYN, SVY, SCL, PCF, or SDR Files",
            StartFolder = NoInitialFilePath(),
            FileTypeFilter = ["*.nez", "*.csv", "*.dyn", "*.svy", "*.surveycomputation", "*.scl"],
            ShowPreview = false,
            AllowMultiple = true,
            RememberFolderSettingKey = "LastOpenSurveyDataFolder",
            FileTypeDisplayName = "Survey Data Files"
        };

        if (IsMobileEnvironment())
        {
            // If there is no view model, or it has no storage service, a new
            // WindowsProjectStorageService is used so the dialog still gets a storage object.
            var storage = ViewModel?.ProjectStorageService ?? new WindowsProjectStorageService();
            // The same options object is handed to the dialog view model, together with its
            // StartFolder.
            var viewModel = new OpenScalcPreviewDialogViewModel(options.StartFolder, null, null, storage, options);
            var content = new OpenScalcPreviewDialogContent
            {
                DataContext = viewModel,
                BrowseFolderAsync = PickOpenScalcFolderAsync
            };

            // A null dialog result is turned into an empty array, so the mobile branch never
            // returns null.
            return await ShowControlDialogWhenVisible<IReadOnlyList<string>>(
                options.Title,
                content,
                handler => content.RequestCloseImages += handler,
                handler => content.RequestCloseImages -= handler,
                new Size(820, 500),
                true,
                true,
                false,
                false) ?? Array.Empty<string>();
        }

        // The desktop path opens the custom picker panel at 920 by 600 and returns its result as
        // it is.
        return await CustomPickerPanelHost.PickFilesAsync(this, options, null, 920, 600);
    }

    /// <summary>
    /// Differs from PickPngSavePathAsync only in the dialog title and the JPEG type label passed to
    /// SaveImageAsync.
    /// </summary>
    private async Task<string?> PickJpegSavePathAsync(string? initialFolder)
    {
        return await SaveImageAsync("Save Image As", initialFolder, "JPEG Image (*.jpg)");
    }

    private async Task<string?> PickExportFileAsync()
    {
        if (IsMobileEnvironment())
        {
            // Storage access is requested before the dialog is built, and only in this mobile
            // export path.
            await StorageAccessHolder.Current.RequestStorageAccessAsync();
            var storage = ViewModel?.ProjectStorageService ?? new WindowsProjectStorageService();
            // Unlike PickFilesAsync, no picker options are passed; the dialog starts in the
            // current project folder.
            var viewModel = new OpenScalcPreviewDialogViewModel(
                ViewModel?.GetCurrentProjectFolder(),
                null,
                null,
                storage,
                null);
            var content = new OpenScalcPreviewDialogContent
            {
                DataContext = viewModel,
                BrowseFolderAsync = PickOpenScalcFolderAsync
            };

            // This uses ShowControlDialog rather than ShowControlDialogWhenVisible, listens to
            // RequestClose rather than RequestCloseImages, and passes one fewer flag.
            return await ShowControlDialog<string>(
                "Export SDR...",
                content,
                handler => content.RequestClose += handler,
                handler => content.RequestClose -= handler,
                new Size(820, 500),
                true,
                true,
                false);
        }

        // The desktop export picker is the only one here with ShowPreview set to true, and it also
        // lists the .slr and .slrplus types.
        return await CustomPickerPanelHost.PickFileAsync(
            this,
            new FilePickerOptions
            {
                Title = "Export SDR...",
                StartFolder = ViewModel?.GetCurrentProjectFolder(),
                FileTypeFilter = ["*.sdr", "*.slr", "*.slrplus"],
                ShowPreview = true,
                AllowMultiple = false,
                RememberFolderSettingKey = "LastExportBackupSdrFolder",
                FileTypeDisplayName = "Survey Field Records (*.sdr)"
            },
            null,
            920,
            600);
    }

    private async Task<IReadOnlyList<string>> LoadFilesAsync()
    {
        // This goes through PickMultipleFilesAsync, not PickFilesAsync, and its result type is
        // non-nullable.
        return await PickMultipleFilesAsync();
    }

    private async Task<string?> PickDocumentAsync()
    {
        var options = new FilePickerOptions { Title = "Open Document", StartFolder = NoInitialTitle(), FileTypeFilter = ["*.pdf"], ShowPreview = false, AllowMultiple = false, RememberFolderSettingKey = "LastOpenDocumentFolder", FileTypeDisplayName = "PDF Documents (*.pdf)" };
        return await PickSingleFileAsync(options);
    }

    private async Task<string?> PickSolarObservationSessionAsync()
    {
        var options = new FilePickerOptions { Title = "Solar Observation", StartFolder = NoInitialTitle(), FileTypeFilter = ["*.sol"], ShowPreview = false, AllowMultiple = false, RememberFolderSettingKey = "LastOpenSolarObservationFolder", FileTypeDisplayName = "*.sol" };
        return await PickSingleFileAsync(options);
    }

    /// <summary>
    /// initialFileName is passed as both of the first two name arguments of the save dialog.
    /// </summary>
    private async Task<string?> PickSolarObservationSessionSavePathAsync(string initialFileName)
    {
        // Only the session type is offered, so a name typed without an extension is saved as .sol.
        return await ShowSaveAsFileDialogAsync(
            "Solar Observation",
            initialFileName,
            initialFileName,
            [
                new SaveAsFileTypeOption(SaveAsFileTypeKind.Custom, "*.sol", "*.sol"),
            ],
            SaveAsFileTypeKind.Custom,
            "*.sol",
            true);
    }
    #endregion
}
