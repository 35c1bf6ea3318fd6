/*
 * A window for the DWG/DXF import view model. It answers the view model's CAD-file and folder
 * browse requests with the in-app picker and closes when the view model asks. A tap can also close
 * it with the path the view model resolves. When the window closes, it unsubscribes from the view
 * model and disposes it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CloudSync2;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ImportDwgDxfDialog : Window
{
    public ImportDwgDxfDialog()
    {
        InitializeComponent();
    }

    public ImportDwgDxfDialog(ImportDwgDxfDialogViewModel viewModel) : this()
    {
        // The Closed handler uses this captured local rather than DataContext, so cleanup reaches
        // the same instance even if the data context changes later.
        var localViewModel = viewModel;
        DataContext = localViewModel;
        localViewModel.BrowseCadFileRequested += HandleBrowseCadFile;
        localViewModel.BrowseFolderRequested += HandleBrowseFolder;
        localViewModel.RequestClose += Close;
        Closed += (_, _) =>
        {
            localViewModel.BrowseCadFileRequested -= HandleBrowseCadFile;
            localViewModel.BrowseFolderRequested -= HandleBrowseFolder;
            localViewModel.RequestClose -= Close;
            // Disposal happens only after the window has closed, so the window owns the view
            // model's lifetime.
            localViewModel.Dispose();
        };
    }

    private ImportDwgDxfDialogViewModel? ViewModel => DataContext as ImportDwgDxfDialogViewModel;

    private async Task<ImportDwgDxfPickedFile?> HandleBrowseCadFile(string startFolder)
    {
        var preferred = await CustomPickerPanelHost.PickFileAsync(
            this,
            new FilePickerOptions
            {
                Title = StringTable.dNL(),
                StartFolder = startFolder,
                FileTypeFilter = new List<string>
                {
                    StringTable.bdT(),
                    StringTable.bdU()
                },
                ShowPreview = false,
                FileTypeDisplayName = StringTable.bfH(),
                RememberFolderSettingKey = StringTable.dNl(),
                AllowExternalFolderBrowse = false
            },
            null,
            920,
            600);

        // An empty or whitespace pick goes back to the view model as null.
        if (string.IsNullOrWhiteSpace(preferred))
        {
            return null;
        }

        // The full path fills the first and third fields, with the file name in between; for
        // example, C:\cad\site.dwg gives site.dwg.
        return new ImportDwgDxfPickedFile(preferred, Path.GetFileName(preferred), preferred);
    }

    private async Task<OpenScalcFolderSelection?> HandleBrowseFolder(string startFolder)
    {
        var preferred = await CustomPickerPanelHost.PickFileAsync(
            this,
            new FilePickerOptions
            {
                Title = StringTable.dNM(),
                StartFolder = startFolder,
                SelectionKind = FilePickerSelectionKind.Folder,
                ShowPreview = false,
                FileTypeDisplayName = StringTable.bdr(),
                FolderSelectionButtonText = StringTable.DSS(),
                RememberFolderSettingKey = StringTable.dNl(),
                AllowExternalFolderBrowse = false
            },
            null,
            920,
            600);

        // The pick is logged before the empty check, so empty results are logged too.
        AppLogger.WriteLog(StringTable.dNm() + preferred);
        return string.IsNullOrWhiteSpace(preferred)
            ? null
            : new OpenScalcFolderSelection(preferred, null);
    }

    private void OnViewupTapped(object? sender, TappedEventArgs e)
    {
        var relativePath = ViewModel?.ResolveImportPath();
        if (!string.IsNullOrWhiteSpace(relativePath) && ViewModel is not null)
        {
            // Nothing happens if the resolved path is null or whitespace; otherwise IsOpenMode
            // chooses between the Open and AppFile modes.
            Close(new ImportDwgDxfDialogResult(relativePath, ViewModel.IsOpenMode ? ImportDwgDxfDialogMode.Open : ImportDwgDxfDialogMode.AppFile));
        }
    }
}
