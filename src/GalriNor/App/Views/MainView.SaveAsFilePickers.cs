/*
 * Holds MainView's folder-open and save-as pickers, which return the chosen path or null when the
 * user cancels or leaves the result blank. Outside a mobile environment, each picker hands off to
 * CustomPickerPanelHost. On mobile, it builds an in-app view model and panel and shows it either
 * as an embedded control dialog (when the keypad is shown) or as a separate SaveAsDialog window.
 * The CSV, export, PDF, DXF and AJA pickers are thin wrappers that pass fixed file-type lists and
 * a default type into ShowSaveAsFileDialogAsync.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using App.Validation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CloudSync2;
using GalriNor.App.Models;
using GalriNor.App.Services.Geometry;
using GalriNor.App.Services.Project;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Returns a selection whose two constructor arguments are the same resolved folder path,
        /// or null when nothing usable was picked.
        /// </summary>
        private async Task<OpenScalcFolderSelection?> ShowOpenFolderDialogAsync(string Title, string StartFolder, string RememberFolderKey, string FolderButtonText)
        {
            // Without a view model, a new WindowsProjectStorageService supplies the storage root
            // and platform flags.
            var storageService = ViewModel?.ProjectStorageService ?? new WindowsProjectStorageService();
            // A null, empty or whitespace StartFolder falls back to the storage root.
            var startFolder = !string.IsNullOrWhiteSpace(StartFolder) ? StartFolder : storageService.GetStorageRoot();
            // These options are only handed to the mobile preview view model; the desktop branch
            // below passes its values to the host directly.
            var options = new FilePickerOptions
            {
                Title = Title,
                StartFolder = startFolder,
                SelectionKind = FilePickerSelectionKind.Directory,
                ShowPreview = false,
                RememberFolderSettingKey = RememberFolderKey,
                FileTypeDisplayName = "Folder",
                FolderSelectionButtonText = FolderButtonText,
                AllowExternalFolderBrowse = false
            };

            if (!IsMobileEnvironment())
            {
                // Desktop picker is requested at 920 by 600.
                var selectedPath = await CustomPickerPanelHost.PickFolderByTitleAsync(this, Title, startFolder, FolderButtonText, RememberFolderKey, 920, 600);

                // A blank or whitespace path from the host counts as a cancel.
                return string.IsNullOrWhiteSpace(selectedPath) ? null : new OpenScalcFolderSelection(selectedPath, selectedPath);
            }

            var vm = new OpenScalcPreviewDialogViewModel(
                startFolder,
                null,
                null,
                storageService,
                options);

            // The panel calls back into CustomPickerPanelHost for browsing to another folder and
            // for confirming a folder delete.
            var panel = new OpenScalcPreviewDialogContent
            {
                DataContext = vm,
                BrowseFolderAsync = path => CustomPickerPanelHost.PickOpenScalcFolderAsync(this, Title, path),
                ConfirmDeleteFolderAsync = folder => CustomPickerPanelHost.ConfirmDeleteFolderAsync(this, folder)
            };
            // The add and remove lambdas let the dialog helper attach to the panel's RequestClose
            // event and detach from it again; the string result is the folder the panel closed
            // with.
            string? result = await ShowControlDialogWhenVisible<string>(
                Title,
                panel,
                handler => panel.RequestClose += handler,
                handler => panel.RequestClose -= handler,
                new Size(820, 500),
                true, true, false, false);

            if (string.IsNullOrWhiteSpace(result))
            {
                return null;
            }

            // On Android public storage the returned path is normalized with NormalizeProjectPath
            // before use; on other storage it is returned unchanged.
            string resolvedFolder = storageService.IsAndroidPublicStorage
                ? AndroidProjectStorageService.NormalizeProjectPath(result)
                : result;
            return new OpenScalcFolderSelection(resolvedFolder, resolvedFolder);
        }

        /// <summary>
        /// Shows a save dialog and returns the chosen file path, or null on cancel; IsSaveAs only
        /// affects how ResolveProjectFolder picks the starting folder.
        /// </summary>
        private async Task<string?> ShowSaveAsFileDialogAsync(string DialogTitle, string FileName, string Directory, IReadOnlyList<SaveAsFileTypeOption> FileTypes, SaveAsFileTypeKind DefaultFileType, string OkButtonText, bool IsSaveAs)
        {
            var storageService = ViewModel?.ProjectStorageService ?? new WindowsProjectStorageService();
            var initialFolder = ResolveProjectFolder(FileName, storageService, IsSaveAs);
            // The suggested name comes from GetFileNameOrDefault using both FileName and
            // Directory.
            var suggestedFileName = GetFileNameOrDefault(FileName, Directory);
            // Captured before the dialog opens so the log can record visibility at request time.
            var ownerVisible = ShouldShowKeypad() && ViewportBorder.IsVisible;
            AppLogger.WriteLog(
                $"[SaveAsDialog requested] kind={DialogTitle}, initialFolder={initialFolder}, suggestedFileName={suggestedFileName}, isAvailable={ownerVisible}");

            if (!IsMobileEnvironment())
            {
                // Uses savePickerHost as the owner when it is set and falls back to this view; the
                // picker is requested at 760 by 560.
                var selectedPath = await CustomPickerPanelHost.SaveFileAsync(savePickerHost ?? this, DialogTitle, suggestedFileName, initialFolder, FileTypes, DefaultFileType, OkButtonText, 760, 560);

                AppLogger.WriteLog($"[SaveAsDialog result] kind={DialogTitle}, filePath={selectedPath ?? "null"}");
                return selectedPath;
            }

            var vm = new SaveAsDialogViewModel(
                suggestedFileName,
                initialFolder,
                storageService,
                DialogTitle,
                FileTypes,
                DefaultFileType,
                OkButtonText);

            // With the keypad shown, the dialog is embedded as a control dialog inside this view;
            // otherwise it opens as a separate SaveAsDialog window.
            if (ShouldShowKeypad())
            {
                // Folder browsing and overwrite confirmation are routed back to MainView's own
                // dialog methods.
                var panel = new SaveAsDialogContent
                {
                    DataContext = vm,
                    BrowseFolderAsync = ShowSaveAsFolderDialogAsync,
                    ConfirmOverwriteAsync = ConfirmDiscardChangesAsync
                };
                var result = await ShowControlDialogWhenVisible<SaveAsDialogResult>(
                    DialogTitle,
                    panel,
                    handler => panel.RequestClose += handler,
                    handler => panel.RequestClose -= handler,
                    new Size(920, 560),
                    true, true, false, false);

                AppLogger.WriteLog(
                    $"[SaveAsDialog result] kind={DialogTitle}, filePath={result?.FilePath ?? "null"}, ownerVisible={ownerVisible && ViewportBorder.IsVisible}");
                return result?.FilePath;
            }

            var dialog = new SaveAsDialog
            {
                DataContext = vm
            };
            // The browse and overwrite hooks are attached only when the window's content is a
            // SaveAsDialogContent; with other content the dialog runs without them.
            if (dialog.Content is SaveAsDialogContent dialogContent)
            {
                dialogContent.BrowseFolderAsync = ShowSaveAsFolderDialogAsync;
                dialogContent.ConfirmOverwriteAsync = ConfirmDiscardChangesAsync;
            }

            // Shown modally over DialogOwner; closing without a result yields null.
            var dialogResult = await dialog.ShowDialog<SaveAsDialogResult?>(DialogOwner);

            AppLogger.WriteLog(
                $"[SaveAsDialog result] kind={DialogTitle}, filePath={dialogResult?.FilePath ?? "null"}");

            return dialogResult?.FilePath;
        }

        /// <summary>
        /// Wraps the chosen CSV path in DlsdExportOptions with a null document display, or returns
        /// null on cancel or a blank path.
        /// </summary>
        private async Task<DlsdExportOptions?> PickDlsdExportOptionsAsync(string Directory)
        {
            // The arguments bind positionally to DialogTitle, FileName, Directory, FileTypes,
            // DefaultFileType, OkButtonText and IsSaveAs, in that order.
            var path = await ShowSaveAsFileDialogAsync("Save CSV", Directory, "SaveAs.Csv.LastFolder.v1",
                [
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.Csv, "CSV", "*.csv"),
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.NoExtension, "拡張子なし", string.Empty)
                ],
                SaveAsFileTypeKind.Csv, "*.csv", true);

            return string.IsNullOrWhiteSpace(path) ? null : new DlsdExportOptions(path, (IDocumentDisplay?)null);
        }

        /// <summary>
        /// Picks a TXT or PDF export path; with the keypad shown it builds the panel here instead
        /// of going through ShowSaveAsFileDialogAsync.
        /// </summary>
        private async Task<string?> PickExportPathAsync(string FileName)
        {
            if (ShouldShowKeypad())
            {
                var storageService = ViewModel?.ProjectStorageService ?? new WindowsProjectStorageService();
                // The current project folder is the starting point; it can be null or blank.
                var initialFolder = ViewModel?.GetCurrentProjectFolder();

                // Only on Android public storage does a missing project folder fall back to the
                // storage root; elsewhere the view model receives the null or blank value.
                if (string.IsNullOrWhiteSpace(initialFolder) && storageService.IsAndroidPublicStorage)
                {
                    initialFolder = storageService.GetStorageRoot();
                }

                var vm = new SaveAsDialogViewModel(
                    FileName,
                    initialFolder,
                    storageService,
                    "Export",
                    [
                        new SaveAsFileTypeOption(SaveAsFileTypeKind.Txt, "TXT", "*.txt"),
                        new SaveAsFileTypeOption(SaveAsFileTypeKind.Pdf, "PDF", "*.pdf"),
                        new SaveAsFileTypeOption(SaveAsFileTypeKind.NoExtension, "拡張子なし", string.Empty)
                    ],
                    SaveAsFileTypeKind.Txt,
                    "*.txt");

                var panel = new SaveAsDialogContent
                {
                    DataContext = vm,
                    BrowseFolderAsync = ShowSaveAsFolderDialogAsync,
                    ConfirmOverwriteAsync = CheckFolderAccessAsync
                };
                // Layout is applied before the panel is handed to ShowControlDialog.
                panel.ApplyLayout();
                // Uses ShowControlDialog with three flags at 860 by 552, unlike the four-flag
                // ShowControlDialogWhenVisible call used elsewhere.
                var result = await ShowControlDialog<SaveAsDialogResult>(
                    "Export",
                    panel,
                    handler => panel.RequestClose += handler,
                    handler => panel.RequestClose -= handler,
                    new Size(860, 552),
                    true, true, false);

                return result?.FilePath;
            }

            // Passing false for IsSaveAs selects the non-save-as folder resolution in
            // ResolveProjectFolder.
            return await ShowSaveAsFileDialogAsync("Export", FileName, "SaveAs.Export.LastFolder.v1",
                [
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.Txt, "TXT", "*.txt"),
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.Pdf, "PDF", "*.pdf"),
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.NoExtension, "拡張子なし", string.Empty)
                ],
                SaveAsFileTypeKind.Txt, "*.txt", false);
        }

        /// <summary>
        /// Only the PDF type is offered here; there is no no-extension choice.
        /// </summary>
        private async Task<string?> PickPdfSavePathAsync(string FileName)
        {
            return await ShowSaveAsFileDialogAsync("Save PDF", FileName, "SaveAs.Pdf.LastFolder.v1",
                [
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.Pdf, "PDF", "*.pdf")
                ],
                SaveAsFileTypeKind.Pdf, "*.pdf", false);
        }

        /// <summary>
        /// DXF saves offer a no-extension option and pass true for IsSaveAs.
        /// </summary>
        private async Task<string?> PickDxfSavePathAsync(string FileName)
        {
            return await ShowSaveAsFileDialogAsync("Save DXF", FileName, "SaveAs.Dxf.LastFolder.v1",
                [
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.Dxf, "DXF", "*.dxf"),
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.NoExtension, "拡張子なし", string.Empty)
                ],
                SaveAsFileTypeKind.Dxf, "*.dxf", true);
        }

        /// <summary>
        /// AJA saves mirror the DXF picker, with the AJA type as the default and a no-extension
        /// option.
        /// </summary>
        private async Task<string?> PickAjaSavePathAsync(string FileName)
        {
            return await ShowSaveAsFileDialogAsync("Save AJA", FileName, "Sc400.AIR.SaveAs.LastFolder.v1",
                [
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.Aja, "AJA", "*.aja"),
                    new SaveAsFileTypeOption(SaveAsFileTypeKind.NoExtension, "拡張子なし", string.Empty)
                ],
                SaveAsFileTypeKind.Aja, "*.aja", true);
        }
    }
}
