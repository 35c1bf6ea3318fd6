/*
 * Code-behind for a dialog panel that feeds image files and a data-source file into an
 * ImportFileDialogViewModel taken from DataContext. Each browse handler first uses a delegate the
 * host may set, and falls back to the built-in CustomPickerPanelHost picker only when that
 * delegate is null. Dropped files are resolved to local paths, or copied to a temp folder under
 * the data folder when no local file exists, and then passed to the view model as OCR images. Grid
 * buttons call view-model edits, then scroll the grid to the view model's selected row so it stays
 * visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using CloudSyncDialogs;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// 匯入檔案自訂面板內容。
/// </summary>
public partial class ImportFileDialogContent : UserControl
{
    public const double ContentWidth = 934;
    public const double ContentHeight = 684;

    public ImportFileDialogContent()
    {
        InitializeComponent();
    }

    public ImportFileDialogContent(ImportFileDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    /// <summary>
    /// 由宿主提供影像多選挑圖能力。
    /// </summary>
    public Func<Task<IReadOnlyList<string>>>? PickImagesAsync { get; set; }

    /// <summary>
    /// 由宿主提供資料來源檔案單選能力。
    /// </summary>
    public Func<Task<string?>>? PickDataSourceFileAsync { get; set; }

    /// <summary>
    /// Null whenever DataContext holds another type or nothing, which turns every ViewModel?. call
    /// below into a no-op.
    /// </summary>
    private ImportFileDialogViewModel? ViewModel => DataContext as ImportFileDialogViewModel;

    /// <summary>
    /// When the host supplies PickImagesAsync, its result is final: an empty list, such as from a
    /// cancelled pick, returns without opening the fallback picker.
    /// </summary>
    private async void OnBrowsePdfClick(object? sender, RoutedEventArgs e)
    {
        if (PickImagesAsync != null)
        {
            IReadOnlyList<string> paths = await PickImagesAsync();
            if (paths.Count > 0)
            {
                ViewModel?.AddOcrImages(paths);
            }

            return;
        }

        IReadOnlyList<string> fallbackPaths = await CustomPickerPanelHost.PickFilesAsync(
            this,
            CreateImagePickerOptions(),
            null,
            920,
            600);

        if (fallbackPaths.Count > 0)
        {
            ViewModel?.AddOcrImages(fallbackPaths);
        }
    }

    private static FilePickerOptions CreateImagePickerOptions()
    {
        // This is a multi-select image picker whose last folder is remembered under its own
        // setting key, kept separate from the data-source picker's key.
        return new FilePickerOptions
        {
            Title = BussinessLogic.Localization.L("dialogs.import.image.title"),
            FileTypeFilter = [BussinessLogic.Localization.L("dialogs.import.image.filter")],
            ShowPreview = false,
            AllowMultiple = true,
            FileTypeDisplayName = BussinessLogic.Localization.L("dialogs.import.image.display"),
            RememberFolderSettingKey = AppSettingKeys.ImportImageLastFolder,
            AllowExternalFolderBrowse = false
        };
    }

    /// <summary>
    /// This follows the same host-first pattern as the image browse handler, but for a single file;
    /// blank or whitespace paths are ignored rather than loaded.
    /// </summary>
    private async void OnBrowseDataSourceClick(object? sender, RoutedEventArgs e)
    {
        if (PickDataSourceFileAsync != null)
        {
            string? path = await PickDataSourceFileAsync();
            if (!string.IsNullOrWhiteSpace(path))
            {
                ViewModel?.LoadRecordsFromFile(path);
            }

            return;
        }

        string? fallbackPath = await CustomPickerPanelHost.PickFileAsync(
            this,
            CreateDataSourcePickerOptions(),
            null,
            920,
            600);

        if (!string.IsNullOrWhiteSpace(fallbackPath))
        {
            ViewModel?.LoadRecordsFromFile(fallbackPath);
        }
    }

    private static FilePickerOptions CreateDataSourcePickerOptions()
    {
        return new FilePickerOptions
        {
            Title = BussinessLogic.Localization.L("dialogs.import.source.title"),
            FileTypeFilter = [
                BussinessLogic.Localization.L("dialogs.shared.type.all"),
                BussinessLogic.Localization.L("dialogs.import.type.dwg"),
                BussinessLogic.Localization.L("dialogs.import.type.dxf"),
                BussinessLogic.Localization.L("dialogs.import.type.csv"),
                BussinessLogic.Localization.L("dialogs.import.type.txt"),
                BussinessLogic.Localization.L("dialogs.import.type.vex")
            ],
            ShowPreview = false,
            FileTypeDisplayName = BussinessLogic.Localization.L("dialogs.import.source.display"),
            RememberFolderSettingKey = AppSettingKeys.ImportDataSourceLastFolder,
            AllowExternalFolderBrowse = false
        };
    }

    private void OnOcrCoordinateDragOver(object? sender, DragEventArgs e)
    {
        // Copy is advertised only for payloads carrying files, so other drags show as rejected;
        // marking the event handled stops other handlers from changing the effect.
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnOcrCoordinateDrop(object? sender, DragEventArgs e)
    {
        if (ViewModel == null || !e.Data.Contains(DataFormats.Files))
        {
            return;
        }

        // Items are copied one at a time in drop order, and non-file items such as folders are
        // skipped, so the list may end up empty while AddOcrImages is still called with it.
        List<string> imageFilePaths = [];
        foreach (IStorageItem item in e.Data.GetFiles() ?? Array.Empty<IStorageItem>())
        {
            if (item is not IStorageFile file)
            {
                continue;
            }

            string imagePath = await CopyStorageFileToTempAsync(file, AutoCoreConstants.ImportOcrDragImageSubfolder);
            if (!string.IsNullOrWhiteSpace(imagePath))
            {
                imageFilePaths.Add(imagePath);
            }
        }

        ViewModel.AddOcrImages(imageFilePaths);
        e.Handled = true;
    }

    private void OnOcrCoordinateCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        // Any finished cell edit marks the lot as edited, whatever the column and whether or not
        // the value changed.
        ViewModel?.MarkLotEdited();
    }

    private void OnClearSelectedOcrCoordinateClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.AddOcrCoordinate(false);
        ScrollSelectedOcrCoordinateIntoView();
    }

    private void OnClearAllOcrCoordinatesClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.AddOcrCoordinate(true);
        ScrollSelectedOcrCoordinateIntoView();
    }

    private void OnClearEmptyMeasurementOcrCoordinatesClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.RemoveOcrCoordinate();
        ScrollSelectedOcrCoordinateIntoView();
    }

    /// <summary>
    /// This runs after each grid edit so the row the view model now selects is scrolled into view;
    /// with no selection nothing scrolls.
    /// </summary>
    private void ScrollSelectedOcrCoordinateIntoView()
    {
        ImportFileOcrCoordinateRowViewModel? selected = ViewModel?.SelectedOcrCoordinate;
        if (selected != null)
        {
            OcrCoordinateGrid.ScrollIntoView(selected, null);
        }
    }

    private static async Task<string> CopyStorageFileToTempAsync(IStorageFile file, string subfolder)
    {
        // Files already on local disk are used in place and not copied, so the returned path may
        // point outside the temp folder.
        string? localPath = file.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
        {
            return localPath;
        }

        // The extension comes from the display name, then the URI path, and otherwise defaults to
        // .img, while the name falls back to ocr-image; a file named .png therefore becomes
        // ocr-image-<timestamp>-<guid>.png.
        string extension = Path.GetExtension(file.Name);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = Path.GetExtension(Uri.UnescapeDataString(file.Path.LocalPath));
        }

        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".img";
        }

        string nameNoExt = Path.GetFileNameWithoutExtension(file.Name);
        if (string.IsNullOrWhiteSpace(nameNoExt))
        {
            nameNoExt = "ocr-image";
        }

        // Characters the current platform forbids in file names are replaced with underscores
        // before the name is used on disk.
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            nameNoExt = nameNoExt.Replace(invalid, '_');
        }

        string tempDir = Path.Combine(new DataFolderLocator().GetPath(), AutoCoreConstants.ImportOcrTempRootFolderName, subfolder);
        Directory.CreateDirectory(tempDir);
        // The UTC millisecond timestamp plus a 32-hex-digit GUID keeps names distinct when the
        // same file is dropped twice, where File.Create would otherwise overwrite the earlier
        // copy.
        string tempPath = Path.Combine(tempDir, $"{nameNoExt}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}{extension}");

        // Both streams are disposed when the method returns, so the copy is complete and closed
        // before the path is handed back.
        await using Stream sourceStream = await file.OpenReadAsync();
        await using FileStream targetStream = File.Create(tempPath);
        await sourceStream.CopyToAsync(targetStream);

        return tempPath;
    }
}
