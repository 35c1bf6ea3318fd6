/*
 * Window for the volume manager that gives its view model two hooks: a save-path callback and a
 * close handler. Both are detached when the window closes, so the view model keeps no reference to
 * it. Export requests open a save picker set up for either a grid CSV report or a triangle text
 * report.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalriNor.App.Services.Terrain;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class VolumeManagerDialog : Window
{
    public VolumeManagerDialog()
    {
        InitializeComponent();
    }

    public VolumeManagerDialog(VolumeManagerDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestExportPathAsync = RequestExportPathAsync;
        viewModel.RequestClose += Close;

        Closed += (_, _) =>
        {
            viewModel.RequestClose -= Close;
            viewModel.RequestExportPathAsync = null;
        };
    }

    private async Task<string?> RequestExportPathAsync(VolumeReportExportRequest request)
    {
        SaveAsFileTypeKind selectedTypeKind = request.IsGridReport
            ? SaveAsFileTypeKind.GridComparisonVolumeReport
            : SaveAsFileTypeKind.TriangleReport;
        // A blank default extension falls back to .csv for grid reports and .txt otherwise, and an
        // extension given as csv gets a dot added, becoming .csv.
        string extension = String.IsNullOrWhiteSpace(request.DefaultExtension)
            ? request.IsGridReport ? ".csv" : ".txt"
            : request.DefaultExtension;
        if (!extension.StartsWith('.'))
        {
            extension = $".{extension}";
        }

        return await CustomPickerPanelHost.SaveFileAsync(
            this,
            "Save Volume Report",
            request.SuggestedFileName,
            null,
            [
                new SaveAsFileTypeOption(selectedTypeKind, request.IsGridReport ? "CSV Report" : "Text Report", extension),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.All, "All Files", String.Empty)
            ],
            selectedTypeKind,
            extension,
            760,
            560);
    }
}
