/*
 * Hosts the create-project form, copying the folder-name and file-name text boxes into a
 * CreateProjectDialogViewModel and reporting the outcome through RequestClose. Typing in the
 * folder box updates the view model. While the file box still shows the view model's earlier file
 * name, it then also takes whatever FileName the view model now holds, so the two stay linked
 * until the user edits the file name. On Create, the boxes are synced first, the view model builds
 * the result, and any existing folder or file is confirmed through ConfirmAsync before closing.
 * Browse requests raised by the view model go to the host-supplied BrowseParentFolderAsync.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CloudSync2;
using GalriNor.App.Localization;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CreateProjectDialogContent : UserControl
{
    /// <summary>
    /// Cancel raises this with null despite the non-nullable type, so handlers must treat null as
    /// cancellation.
    /// </summary>
    public event Action<CreateProjectResult>? RequestClose;

    public Func<Task<CreateProjectFolderSelection?>>? BrowseParentFolderAsync { get; set; }
    /// <summary>
    /// Takes a title and a message; when no delegate is set, existing folders and files are
    /// overwritten without asking.
    /// </summary>
    public Func<string, string, Task<bool>>? ConfirmAsync { get; set; }

    private CreateProjectDialogViewModel? ViewModel => DataContext as CreateProjectDialogViewModel;

    public CreateProjectDialogContent()
    {
        InitializeComponent();
        ProjectFolderNameBox.TextChanged += ProjectFolderNameTextBox_OnTextChanged;
        FileNameBox.TextChanged += FileNameTextBox_OnTextChanged;
        DataContextChanged += OnDataContextChanged;
    }

    private async void CreateButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Pushes the boxes' current text into the view model so that TryCreateProject checks what
        // is on screen.
        SyncSecondaryFields();
        if (ViewModel is not { } viewModel ||
            !viewModel.TryCreateProject(out CreateProjectResult? result) ||
            result is null)
        {
            return;
        }

        // The && short-circuits: if the folder prompt is declined, the file prompt is never shown.
        // The message is the format string with the path appended.
        bool shouldClose =
            (!Directory.Exists(result.ProjectDirectory) ||
                ConfirmAsync is null ||
                await ConfirmAsync(
                    Strings.CreateProjectDialogOverwriteFolderConfirmTitle,
                    Strings.CreateProjectDialogOverwriteFolderConfirmMessageFormat + result.ProjectDirectory)) &&
            (!File.Exists(result.ProjectFilePath) ||
                ConfirmAsync is null ||
                await ConfirmAsync(
                    Strings.CreateProjectDialogOverwriteFileConfirmTitle,
                    Strings.CreateProjectDialogOverwriteFileConfirmMessageFormat + result.ProjectFilePath));

        if (shouldClose)
        {
            RequestClose?.Invoke(result);
        }
    }

    private void CancelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        RequestClose?.Invoke(null!);
    }

    private void ProjectFolderNameTextBox_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox || ViewModel is not { } viewModel)
        {
            return;
        }

        string newFolderName = textBox.Text ?? string.Empty;
        if (string.Equals(viewModel.ProjectFolderName, newFolderName, StringComparison.Ordinal))
        {
            return;
        }

        // Read before the folder is set, because setting ProjectFolderName may change FileName in
        // the view model.
        string previousFileName = viewModel.FileName;
        viewModel.ProjectFolderName = newFolderName;

        // If the user hasn't diverged FileName from folderName, keep them tied.
        if (string.Equals(FileNameBox.Text, previousFileName, StringComparison.Ordinal))
        {
            FileNameBox.Text = viewModel.FileName;
        }

        AppLogger.WriteLog($"CreateProjectDialogContent.OnFolderNameChanged: '{viewModel.ProjectFolderName}'/'{viewModel.FileName}");
    }

    private void FileNameTextBox_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox || ViewModel is not { } viewModel)
        {
            return;
        }

        string newFileName = textBox.Text ?? string.Empty;
        if (string.Equals(viewModel.FileName, newFileName, StringComparison.Ordinal))
        {
            return;
        }

        viewModel.FileName = newFileName;
    }

    /// <summary>
    /// Example: the folder box reads "A", the view model holds "B", and the file box still shows
    /// the old FileName. The folder is set, the file name is not overwritten with stale text, and
    /// the box takes the new FileName. A file name the user edited is written to the view model
    /// instead.
    /// </summary>
    private void SyncSecondaryFields()
    {
        if (ViewModel is not { } viewModel)
        {
            return;
        }

        string folderNameText = ProjectFolderNameBox.Text ?? string.Empty;
        string fileNameText = FileNameBox.Text ?? string.Empty;
        string previousFileName = viewModel.FileName;
        bool folderChanged = !string.Equals(viewModel.ProjectFolderName, folderNameText, StringComparison.Ordinal);

        if (folderChanged)
        {
            viewModel.ProjectFolderName = folderNameText;
        }

        if (!string.Equals(viewModel.FileName, fileNameText, StringComparison.Ordinal))
        {
            if (!folderChanged || !string.Equals(fileNameText, previousFileName, StringComparison.Ordinal))
            {
                viewModel.FileName = fileNameText;
                return;
            }
        }

        if (folderChanged && string.Equals(fileNameText, previousFileName, StringComparison.Ordinal))
        {
            FileNameBox.Text = viewModel.FileName;
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is CreateProjectDialogViewModel viewModel)
        {
            // Removing before adding keeps a single subscription if the same view model is
            // assigned again.
            viewModel.BrowseRequested -= ViewModel_OnBrowseRequested;
            viewModel.BrowseRequested += ViewModel_OnBrowseRequested;
        }
    }

    /// <summary>
    /// The method is async void, so every failure is caught here and shown as a validation message
    /// rather than escaping the event.
    /// </summary>
    private async void ViewModel_OnBrowseRequested()
    {
        if (BrowseParentFolderAsync is not { } browseAsync || ViewModel is not { } viewModel)
        {
            return;
        }

        try
        {
            CreateProjectFolderSelection? selection = await browseAsync();
            // A null selection means the picker was dismissed, and the parent directory is left
            // unchanged.
            if (selection is not null)
            {
                viewModel.TrySetParentDirectory(selection.FolderPath, selection.Bookmark);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, Strings.CreateProjectDialogBrowseDiagnosticSource);
            viewModel.SetValidationMessage(Strings.CreateProjectDialogBrowseFailedMessage);
        }
    }
}
