/*
 * Gathers the main view's file and folder pickers for saving and opening data, each wrapping a
 * shared dialog helper with its own title, file types and start folder. Save pickers pass a list
 * of type options plus the preselected kind to ShowSaveAsFileDialogAsync, and open pickers fill a
 * FilePickerOptions for PickSingleFileAsync. Folder pickers go through ShowOpenFolderDialogAsync
 * and fall back to a storage root when no start folder is given. Many start folders come from
 * ViewModel, which may be null, so those lookups are null-conditional.
 */
namespace GalriNor.App.Views;

using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.Services.Project;
using GalriNor.App.ViewModels;
using System.Threading.Tasks;
using global::Localization;

public partial class MainView : UserControl
{
    /// <summary>
    /// On mobile this skips the file dialog and uses the Android folder-choice prompt instead. On
    /// desktop it offers the T90 type plus an all-files option, with T90 preselected.
    /// </summary>
    internal async Task<string> PickSettingsFileAsync(string fileName)
    {
        if (IsMobileEnvironment())
        {
            return await PromptForScalcAndroidFolderChoiceAsync(fileName);
        }

        return await ShowSaveAsFileDialogAsync(
            StringTable.SaveT90Title(),
            fileName,
            StringTable.SaveT90ButtonText(),
            [
                new SaveAsFileTypeOption(SaveAsFileTypeKind.T90, StringTable.T90FileTypeName(), StringTable.T90FilePattern()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.All, StringTable.AllFilesTypeName(), string.Empty)
            ],
            SaveAsFileTypeKind.T90,
            StringTable.T90FilePattern(),
            true);
    }

    /// <summary>
    /// Opens a single, unpreviewed file in the support files root, filtered by three patterns, one
    /// of them the CivilCpoint pattern. The folder is remembered under the import folder key.
    /// </summary>
    internal async Task<string> PickImportFileAsync()
    {
        return await PickSingleFileAsync(new FilePickerOptions
        {
            Title = StringTable.OpenImportFileTitle(),
            StartFolder = global::Platform.StorageBootstrapper.SupportFilesRoot,
            FileTypeFilter = [StringTable.ImportFilePattern1(), StringTable.ImportFilePattern2(), StringTable.CivilCpointFilePattern()],
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = StringTable.OpenImportFileFolderKey(),
            FileTypeDisplayName = StringTable.ImportFileTypeName()
        });
    }

    /// <summary>
    /// A blank start folder is replaced by the view model's storage root, or by null when there is
    /// no view model. A cancelled dialog (null selection) gives null; otherwise the path and
    /// bookmark are copied into a SaveAsFolderSelection.
    /// </summary>
    internal async Task<SaveAsFolderSelection> ShowSaveAsFolderDialogAsync(string startFolder)
    {
        OpenScalcFolderSelection selection = await ShowOpenFolderDialogAsync(
            StringTable.SaveAsFolderTitle(),
            string.IsNullOrWhiteSpace(startFolder)
                ? ViewModel?.ProjectStorageService.GetStorageRoot()
                : startFolder,
            StringTable.SaveAsFolderKey(),
            StringTable.SaveAsFolderButtonText());
        return selection is null
            ? null
            : new SaveAsFolderSelection(selection.Path, selection.Bookmark);
    }

    /// <summary>
    /// With no view model, a new WindowsProjectStorageService is used, so the dialog view model
    /// always gets a provider.
    /// </summary>
    internal async Task<SaveAsDialogResult> ShowSaveAsDialogAsync(string fileName)
    {
        IProjectStorageService storageProvider = ViewModel?.ProjectStorageService ?? new WindowsProjectStorageService();
        string startFolder = ViewModel?.GetActiveDocumentDirectory();
        // Only Android public storage falls back to the storage root when there is no active
        // document directory. Other providers keep the blank start folder.
        if (string.IsNullOrWhiteSpace(startFolder) && storageProvider.IsAndroidPublicStorage)
        {
            startFolder = storageProvider.GetStorageRoot();
        }

        SaveAsDialogViewModel vm = new SaveAsDialogViewModel(fileName, startFolder, storageProvider);

        // In keypad mode the dialog is shown as embedded content at 920 by 560. Browse reuses
        // ShowSaveAsFolderDialogAsync, and overwrite confirmation reuses
        // ConfirmDiscardChangesAsync. The add and remove lambdas let ShowControlDialog attach to
        // RequestClose and detach from it again.
        if (ShouldShowKeypad())
        {
            SaveAsDialogContent content = new SaveAsDialogContent
            {
                DataContext = vm,
                BrowseFolderAsync = ShowSaveAsFolderDialogAsync,
                ConfirmOverwriteAsync = ConfirmDiscardChangesAsync
            };

            return await ShowControlDialog<SaveAsDialogResult>(
                StringTable.SaveAsTitle(),
                content,
                handler => content.RequestClose += handler,
                handler => content.RequestClose -= handler,
                new Avalonia.Size(920, 560),
                true,
                true,
                false);
        }

        // Otherwise a separate SaveAsDialog window is shown modally over DialogOwner, using the
        // same view model.
        SaveAsDialog dialog = new SaveAsDialog { DataContext = vm };
        return await dialog.ShowDialog<SaveAsDialogResult>(DialogOwner);
    }

    /// <summary>
    /// Offers CSV, CivilCpoint and all files, with CSV preselected.
    /// </summary>
    internal async Task<string> PromptSaveFileAsync(string fileName)
    {
        return await ShowSaveAsFileDialogAsync(
            StringTable.SaveCsvTitle(),
            fileName,
            StringTable.CachedString12728(),
            [
                new SaveAsFileTypeOption(SaveAsFileTypeKind.Csv, StringTable.CsvFileTypeName(), StringTable.CsvFilePattern()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.CivilCpoint, StringTable.CivilCpointFileTypeName(), StringTable.CivilCpointFilePattern()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.All, StringTable.AllFilesTypeName(), string.Empty)
            ],
            SaveAsFileTypeKind.Csv,
            StringTable.CsvFilePattern(),
            true);
    }

    /// <summary>
    /// Delegates to SaveImageAsync, using the image save title and image file type for the
    /// suggested value.
    /// </summary>
    internal async Task<string> PickPdfPathAsync(string defaultValue)
    {
        return await SaveImageAsync(StringTable.SaveImageTitle(), defaultValue, StringTable.SaveImageFileType());
    }

    /// <summary>
    /// Offers Tsdl and all files, with Tsdl preselected.
    /// </summary>
    internal async Task<string> PickDataFilePathAsync(string defaultName)
    {
        return await ShowSaveAsFileDialogAsync(
            StringTable.SaveTsdlTitle(),
            defaultName,
            StringTable.SaveTsdlButtonText(),
            [
                new SaveAsFileTypeOption(SaveAsFileTypeKind.Tsdl, StringTable.TsdlFileTypeName(), StringTable.TsdlFilePattern()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.All, StringTable.AllFilesTypeName(), string.Empty)
            ],
            SaveAsFileTypeKind.Tsdl,
            StringTable.TsdlFilePattern(),
            true);
    }

    /// <summary>
    /// A blank start folder falls back to the support files root. Only the path is returned; the
    /// bookmark is dropped, and null means the dialog was cancelled.
    /// </summary>
    internal async Task<string> PickSupportFolderAsync(string startFolder)
    {
        OpenScalcFolderSelection selection = await ShowOpenFolderDialogAsync(
            StringTable.PickFolderTitle(),
            string.IsNullOrWhiteSpace(startFolder)
                ? global::Platform.StorageBootstrapper.SupportFilesRoot
                : startFolder,
            StringTable.PickFolderKey(),
            StringTable.PickFolderButtonText());
        return selection?.Path;
    }

    internal async Task<string> PickProjectFolderAsync()
    {
        // The ?? only replaces a null directory, so an empty or whitespace active directory is
        // passed through unchanged. This picker shares PickFolderKey with PickSupportFolderAsync,
        // so both use the same remembered folder setting.
        string startFolder = ViewModel?.GetActiveDocumentDirectory() ?? ViewModel?.ProjectStorageService.GetStorageRoot();
        OpenScalcFolderSelection selection = await ShowOpenFolderDialogAsync(
            StringTable.PickProjectFolderTitle(),
            startFolder,
            StringTable.PickFolderKey(),
            StringTable.PickProjectFolderButtonText());
        return selection?.Path;
    }

    internal async Task<string> ShowSaveFileDialogAsync(string title, string initialFolder, string initialFileName)
    {
        // The caller supplies the start folder here, as the folder of the suggested path, and Trim
        // is the preselected type.
        return await ShowSaveAsFileDialogAsync(
            title,
            System.IO.Path.Combine(initialFolder, initialFileName),
            initialFileName,
            [
                new SaveAsFileTypeOption(SaveAsFileTypeKind.Trim, StringTable.TrimFileTypeName(), StringTable.TrimFilePattern()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.All, StringTable.AllFilesTypeName(), string.Empty)
            ],
            SaveAsFileTypeKind.Trim,
            StringTable.TrimFilePattern(),
            false);
    }

    /// <summary>
    /// Opens one file, starting from NoInitialFilePath() and filtered by five patterns. The folder
    /// is remembered under the pick-file folder key.
    /// </summary>
    internal async Task<string> PickDataFileAsync()
    {
        return await PickSingleFileAsync(new FilePickerOptions
        {
            Title = StringTable.PickFileTitle(),
            StartFolder = NoInitialFilePath(),
            FileTypeFilter =
            [
                StringTable.PickFilePattern1(),
                StringTable.PickFilePattern2(),
                StringTable.PickFilePattern3(),
                StringTable.PickFilePattern4(),
                StringTable.PickFilePattern5()
            ],
            ShowPreview = false,
            AllowMultiple = false,
            RememberFolderSettingKey = StringTable.PickFileFolderKey(),
            FileTypeDisplayName = StringTable.PickFileTypeName()
        });
    }
}
