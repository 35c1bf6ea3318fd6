/*
 * Window code-behind that lets the user choose a stake-point CSV and refreshes the view model's
 * preview. On confirm it validates the path and column mappings before closing with an
 * ImportStakePointsDialogResult. Cancel, or a missing view model, closes with null, while a
 * validation failure writes a message to PreviewStatus and leaves the window open.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// 匯入 CSV 座標點對話框。
/// </summary>
public partial class ImportStakePointsDialog : Window
{
    public ImportStakePointsDialog()
    {
        InitializeComponent();
    }

    public ImportStakePointsDialog(ImportStakePointsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private ImportStakePointsDialogViewModel? ViewModel => DataContext as ImportStakePointsDialogViewModel;

    /// <summary>
    /// The picker opens in the folder of the path already entered, if that folder exists, and the
    /// preview is refreshed right after the path is set so it reflects the new file.
    /// </summary>
    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        string? filePath = await CustomPickerPanelHost.PickFileAsync(
            this,
            new FilePickerOptions
            {
                Title = BussinessLogic.Localization.L("dialogs.import.point.title"),
                StartFolder = GetDialogStartFolder(),
                FileTypeFilter = [AutoCoreConstants.StakePointCsvPickerPattern],
                ShowPreview = false,
                FileTypeDisplayName = BussinessLogic.Localization.PrefixedValue("dialogs.against.type.prefix", BussinessLogic.Localization.L("dialogs.shared.file-type.csv")),
                RememberFolderSettingKey = AppSettingKeys.ImportStakePointLastFolder,
                AllowExternalFolderBrowse = false
            },
            null,
            920,
            600);

        if (!string.IsNullOrWhiteSpace(filePath) && ViewModel != null)
        {
            ViewModel.CsvFilePath = filePath;
            ViewModel.RefreshPreview();
        }
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            Close(null);
            return;
        }

        // Checks run in the order blank path, missing file, then column mappings, and the first
        // failure stops the rest; the trimmed path, not the raw text, is what goes into the
        // result.
        string filePath = ViewModel.CsvFilePath.Trim();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            ViewModel.PreviewStatus = BussinessLogic.Localization.L("dialogs.import.point.error.file-required");
            return;
        }

        if (!File.Exists(filePath))
        {
            ViewModel.PreviewStatus = BussinessLogic.Localization.L("dialogs.import.point.error.file-missing");
            return;
        }

        // Northing and depth indices are nullable, so they may be null in the result even when
        // validation succeeds.
        if (!ViewModel.ValidateColumnMappings(out int fieldIndex, out int pointNameIndex, out int eastingIndex, out int? northingIndex, out int? depthIndex, out string statusOrError))
        {
            ViewModel.PreviewStatus = statusOrError;
            return;
        }

        Close(new ImportStakePointsDialogResult(
            filePath,
            ViewModel.SelectedInputFormat,
            ViewModel.SelectedDelimiter,
            fieldIndex,
            pointNameIndex,
            eastingIndex,
            northingIndex,
            depthIndex,
            ViewModel.SelectedCoordinatePrecision,
            ViewModel.CreateStakePointsLayer,
            ViewModel.UseYellowMarkers,
            ViewModel.UsePlotScaleTextHeight));
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private string? GetDialogStartFolder()
    {
        // Returning null lets the picker use its own start location when there is no path, the
        // directory is missing, or path parsing throws.
        if (ViewModel == null || string.IsNullOrWhiteSpace(ViewModel.CsvFilePath))
        {
            return null;
        }

        try
        {
            string? dir = Path.GetDirectoryName(ViewModel.CsvFilePath);
            return !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir) ? dir : null;
        }
        catch
        {
            return null;
        }
    }
}
