/*
 * Lets the main view pick files and folders for import, opening and saving. Each method fills in a
 * FilePickerOptions or a list of save-as type options and passes it to a shared dialog helper,
 * then returns the chosen path, paths or folder. Where a start folder is chosen, the order is the
 * caller's folder, then the storage root of the view model's ProjectStorageService, then
 * NoInitialFilePath(). Picking several files goes to CustomPickerPanelHost outside mobile
 * environments; on mobile it opens a preview dialog whose close event carries the selected list
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Asks for one file, using the caller's title and a filter of two entries, one of which is
    /// also the only filter in PickImportFrdFileAsync.
    /// </summary>
    private async Task<string?> PickImportCf1FileAsync(string dialogTitle)
    {
        return await PickSingleFileAsync(new FilePickerOptions
        {
            Title = dialogTitle,
            StartFolder = NoInitialFilePath(),
            FileTypeFilter = [StringTable.bId(), StringTable.aIz()],
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = StringTable.dOv(),
            FileTypeDisplayName = StringTable.dOW(),
        });
    }

    private async Task<string?> PickSingleFileTypeAsync()
    {
        return await PickSingleFileAsync(new FilePickerOptions
        {
            Title = StringTable.dOy(),
            StartFolder = NoInitialFilePath(),
            FileTypeFilter = [StringTable.bId()],
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = StringTable.dOZ(),
            FileTypeDisplayName = StringTable.cfd(),
        });
    }

    /// <summary>
    /// Returns null when PickImportDwgDxfFileAsync returns null, and otherwise the picked file's
    /// LocalPath.
    /// </summary>
    private async Task<string?> PickDwgDxfPathAsync(string startFolder)
    {
        return (await PickImportDwgDxfFileAsync(startFolder))?.LocalPath;
    }

    private async Task<OpenScalcFolderSelection> PickOpenScalcFolderAsync(string initialFolder)
    {
        // A null or whitespace initialFolder becomes the storage root, or null when ViewModel is
        // null. The third argument is the same key the DWG/DXF file picker uses as its
        // RememberFolderSettingKey.
        return await ShowOpenFolderDialogAsync(
            StringTable.dNM(),
            string.IsNullOrWhiteSpace(initialFolder) ? ViewModel?.ProjectStorageService.GetStorageRoot() : initialFolder,
            StringTable.dNl(),
            StringTable.DSS());
    }

    private async Task<ImportDwgDxfPickedFile?> PickImportDwgDxfFileAsync(string startFolder)
    {
        var selectedPath = await PickSingleFileAsync(new FilePickerOptions
        {
            Title = StringTable.dNL(),
            StartFolder = !string.IsNullOrWhiteSpace(startFolder)
                ? startFolder
                : ViewModel?.ProjectStorageService.GetStorageRoot() ?? NoInitialFilePath(),
            FileTypeFilter = [StringTable.bdT(), StringTable.bdU()],
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = StringTable.dNl(),
            FileTypeDisplayName = StringTable.bfH(),
        });
        // A cancelled or blank selection returns here, so GetFileSize and the command-line record
        // run only for a real path.
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return null;
        }

        var fileSize = GetFileSize(selectedPath);
        // The null-conditional skips only the Record call; GetFileSize has already run when
        // ViewModel is null.
        ViewModel?.CommandLineService.Record($"{StringTable.dOz()}{selectedPath}{StringTable.bIZ()}{fileSize}{StringTable.doA()}");
        // The display name is the last path segment, so "C:\data\plan.x" gives "plan.x"; the full
        // path is passed twice.
        return new ImportDwgDxfPickedFile(selectedPath, Path.GetFileName(selectedPath), selectedPath);
    }

    private async Task<string?> PickProjectFileAsync()
    {
        return await PickSingleFileAsync(new FilePickerOptions
        {
            Title = StringTable.doa(),
            StartFolder = ViewModel?.ProjectStorageService.GetStorageRoot() ?? NoInitialFilePath(),
            FileTypeFilter = [StringTable.bdU()],
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = StringTable.doB(),
            FileTypeDisplayName = StringTable.bdu(),
        });
    }

    /// <summary>
    /// Returns the selected paths, or an empty list when nothing is returned, never null.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickMultipleFilesAsync()
    {
        var binding = new OpenScalcImagesBinding();
        var options = new FilePickerOptions
        {
            Title = StringTable.aIF(),
            StartFolder = NoInitialFilePath(),
            FileTypeFilter =
            [
                StringTable.aht(),
                StringTable.ahU(),
                StringTable.ahu(),
                StringTable.ahV(),
                StringTable.ahW(),
                StringTable.ahv(),
            ],
            ShowPreview = false,
            AllowMultiple = true,
            RememberFolderSettingKey = StringTable.dob(),
            FileTypeDisplayName = StringTable.ahw(),
        };
        // Outside mobile environments the custom picker panel, sized 920 by 600, handles the whole
        // request, and the binding object goes unused.
        if (!IsMobileEnvironment())
        {
            return await CustomPickerPanelHost.PickFilesAsync(this, options, null, 920d, 600d);
        }

        // When ViewModel is null, a new WindowsProjectStorageService supplies the preview's
        // storage.
        var storageService = ViewModel?.ProjectStorageService ?? new WindowsProjectStorageService();
        var previewViewModel = new OpenScalcPreviewDialogViewModel(options.StartFolder, null, null, storageService, options);
        binding.Preview = new OpenScalcPreviewDialogContent
        {
            DataContext = previewViewModel,
            BrowseFolderAsync = PickOpenScalcFolderAsync,
        };
        // The dialog is given Subscribe and Unsubscribe so it can attach to and later detach from
        // RequestCloseImages, whose list becomes the result.
        var result = await ShowControlDialogWhenVisible<IReadOnlyList<string>>(
            options.Title,
            binding.Preview,
            binding.Subscribe,
            binding.Unsubscribe,
            new Size(820d, 500d),
            true,
            true,
            false,
            false);
        // A null dialog result is turned into an empty array.
        return result ?? Array.Empty<string>();
    }

    private async Task<string?> PickDocumentFileAsync()
    {
        return await PickSingleFileAsync(new FilePickerOptions
        {
            Title = StringTable.doC(),
            StartFolder = NoInitialFilePath(),
            FileTypeFilter = [StringTable.doc(), StringTable.bIF()],
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = StringTable.doD(),
            FileTypeDisplayName = StringTable.dod(),
        });
    }

    private async Task<string?> PickImportFrdFileAsync(string dialogTitle)
    {
        return await PickSingleFileAsync(new FilePickerOptions
        {
            Title = dialogTitle,
            StartFolder = NoInitialFilePath(),
            FileTypeFilter = [StringTable.aIz()],
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = StringTable.doE(),
            FileTypeDisplayName = StringTable.aiA(),
        });
    }

    private async Task<string?> PickImageSavePathAsync(string initialFileName)
    {
        // Offers three save types; kind C with extension aIz() is preselected, and the kind b
        // entry has an empty extension.
        return await ShowSaveAsFileDialogAsync(
            StringTable.aOm(),
            initialFileName,
            StringTable.doe(),
            [
                new SaveAsFileTypeOption(SaveAsFileTypeKind.C, StringTable.dlS(), StringTable.aIz()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.c, StringTable.doF(), StringTable.bId()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.b, StringTable.dls(), string.Empty),
            ],
            SaveAsFileTypeKind.C,
            StringTable.aIz(),
            true);
    }

    private async Task<string?> PickReportSavePathAsync(string initialFileName)
    {
        // Offers two save types; kind f with extension bIJ() is preselected, and kind b again
        // carries an empty extension.
        return await ShowSaveAsFileDialogAsync(
            StringTable.dof(),
            initialFileName,
            StringTable.doG(),
            [
                new SaveAsFileTypeOption(SaveAsFileTypeKind.f, StringTable.dog(), StringTable.bIJ()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.b, StringTable.dls(), string.Empty),
            ],
            SaveAsFileTypeKind.f,
            StringTable.bIJ(),
            true);
    }

    /// <summary>
    /// Holds the preview control so its RequestCloseImages event can be wired through stable
    /// delegate targets.
    /// </summary>
    private sealed class OpenScalcImagesBinding
    {
        /// <summary>
        /// Left null at construction and assigned right after the preview control is built.
        /// </summary>
        public OpenScalcPreviewDialogContent Preview = null!;

        internal void Subscribe(Action<IReadOnlyList<string>> handler) => Preview.RequestCloseImages += handler;
        internal void Unsubscribe(Action<IReadOnlyList<string>> handler) => Preview.RequestCloseImages -= handler;
    }
}
