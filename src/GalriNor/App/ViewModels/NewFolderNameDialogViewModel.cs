/*
 * Asks for a folder name and checks it against a location with FolderNameValidator. It reports the
 * path the validator returns through RequestClose, or null when cancelled. An invalid name only
 * sets ValidationMessage and leaves the dialog open.
 */
using System;
using System.Windows.Input;
using Localization;
using Platform;
using GalriNor.App.Helpers;

namespace GalriNor.App.ViewModels;

public sealed class NewFolderNameDialogViewModel : ViewModelBase
{
    private readonly string locationPath;
    private string folderName;

    public NewFolderNameDialogViewModel(string locationPath, string suggestedName = "New Folder")
    {
        this.locationPath = locationPath;
        // A blank suggestion falls back to StringTable.ElR().
        folderName = string.IsNullOrWhiteSpace(suggestedName) ? StringTable.ElR() : suggestedName;
        CreateCommand = new RelayCommand(_ => Create());
        CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(null));
    }

    public event Action<string?>? RequestClose;

    public string FolderName
    {
        get => folderName;
        set => SetProperty(ref folderName, value ?? string.Empty);
    }

    public string ValidationMessage
    {
        get;
        private set => SetProperty(ref field, value ?? string.Empty);
    } = string.Empty;

    public ICommand CreateCommand { get; }
    public ICommand CancelCommand { get; }

    private void Create()
    {
        // On failure the validator's message is shown and nothing is raised, so the user can edit
        // the name and retry; on success the message is cleared before the path is reported.
        if (!FolderNameValidator.TryGetSafeNewFolderPath(
                locationPath,
                FolderName,
                out var path,
                out _,
                out var message))
        {
            ValidationMessage = message;
            return;
        }

        ValidationMessage = string.Empty;
        RequestClose?.Invoke(path);
    }
}
