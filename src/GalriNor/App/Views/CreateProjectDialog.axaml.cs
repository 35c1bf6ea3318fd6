/*
 * Backs a dialog for creating a project: the folder-name and file-name text boxes are copied into
 * the view model as they change. After a folder change, the file-name box is refreshed from the
 * view model's FileName only if it still showed the previous FileName. The view model's
 * BrowseRequested event opens a folder picker, and the chosen path is handed back through
 * TrySetParentDirectory. On confirm, the boxes are synced again and the view model builds a
 * result. Yes/No prompts then run for an existing folder and an existing file before the window
 * closes with that result; cancel closes with null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using CloudSync2;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;
using System;
using System.IO;
using System.Threading.Tasks;

namespace GalriNor.App.Views
{
    public partial class CreateProjectDialog : Window
    {
        public CreateProjectDialog()
        {
            InitializeComponent();
            FolderNameTextBox.TextChanged += FolderNameTextBox_TextChanged;
            FileNameTextBox.TextChanged += FileNameTextBox_TextChanged;
            // BrowseRequested is hooked here rather than in the constructor because the view model
            // only becomes reachable once DataContext is set.
            DataContextChanged += CreateProjectDialog_DataContextChanged;
        }

        private CreateProjectDialogViewModel? ViewModel => DataContext as CreateProjectDialogViewModel;

        private void FolderNameTextBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox || ViewModel is null)
            {
                return;
            }

            var viewModel = ViewModel;
            var newProjectFolderName = textBox.Text ?? string.Empty;

            // The ordinal check skips writes when the view model already holds this text.
            if (!string.Equals(viewModel.ProjectFolderName, newProjectFolderName, StringComparison.Ordinal))
            {
                // Captured before the folder setter runs, since setting ProjectFolderName may
                // change FileName.
                var oldSuggestedFileName = viewModel.FileName;
                viewModel.ProjectFolderName = newProjectFolderName;

                // The box still equal to the old FileName means the user has not typed a custom
                // name, so it follows the view model; a custom name such as "custom" is left
                // alone.
                if (string.Equals(FileNameTextBox.Text, oldSuggestedFileName, StringComparison.Ordinal))
                {
                    FileNameTextBox.Text = viewModel.FileName;
                }

                AppLogger.WriteLog($"[CreateProjectDialog] folder={viewModel.ProjectFolderName}, file={viewModel.FileName}");
            }
        }

        private void FileNameTextBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox || ViewModel is null)
            {
                return;
            }

            var viewModel = ViewModel;
            var newFileName = textBox.Text ?? string.Empty;

            if (!string.Equals(viewModel.FileName, newFileName, StringComparison.Ordinal))
            {
                viewModel.FileName = newFileName;
            }
        }

        /// <summary>
        /// Runs as an async void event handler, so every failure is caught here; an escaping
        /// exception would not reach any caller.
        /// </summary>
        private async void OnBrowseRequested()
        {
            try
            {
                var folder = await CustomPickerPanelHost.PickFolderByTitleAsync(
                    this,
                    "측량 프로젝트 위치 선택",
                    ViewModel?.ParentDirectory,
                    "Folder",
                    "측량 폴더 선택",
                    920,
                    600);

                // A null or blank path leaves ParentDirectory unchanged.
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    // ViewModel에 통합 경로명을 업데이트하여 동기화 유지.
                    ViewModel?.TrySetParentDirectory(folder, null);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "폴더 선택 오류");
                ViewModel?.SetValidationMessage("선택 중 오류가 발생했습니다. 선택창을 다시 열어주세요.");
            }
        }

        private void CreateProjectDialog_DataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is CreateProjectDialogViewModel vm)
            {
                // Removing first keeps the handler from being attached twice if the same view
                // model is assigned again.
                vm.BrowseRequested -= OnBrowseRequested;
                vm.BrowseRequested += OnBrowseRequested;
            }
        }

        private async void ConfirmButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Makes sure validation sees exactly what the boxes show, even if a TextChanged
                // update was skipped.
                SyncTextBoxesIntoViewModel();

                // A failed TryCreateProject or a null result leaves the dialog open.
                if (ViewModel is not null && ViewModel.TryCreateProject(out var result) && result is not null)
                {
                    // [중요] 실제 파일 시스템에 폴더 검사 후 닫기
                    bool folderExists = Directory.Exists(result.ProjectDirectory);
                    if (folderExists)
                    {
                        // Declining either prompt returns without closing, so the user can adjust
                        // the names.
                        if (!await ShowConfirmAsync("폴더 중복 확인", "선택한 폴더 위치에 이미 폴더가 존재합니다.\n해당 폴더 경로에 프로젝트를 새로 만드시겠습니까?\n" + result.ProjectDirectory))
                        {
                            return;
                        }
                    }

                    bool fileExists = File.Exists(result.ProjectFilePath);
                    if (fileExists)
                    {
                        if (!await ShowConfirmAsync("파일 중복 확인", "이미 파일이 존재합니다.\n기존 파일을 덮어쓰고 새로 만드시겠습니까?\n" + result.ProjectFilePath))
                        {
                            return;
                        }
                    }

                    // The result becomes the value returned to whoever showed this dialog;
                    // Close(null) on cancel tells them nothing was created.
                    Close(result);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "확인 처리 오류");
                ViewModel?.SetValidationMessage("처리 중 오류가 발생했습니다.");
            }
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Close(null);
        }

        private void SyncTextBoxesIntoViewModel()
        {
            var viewModel = ViewModel;
            if (viewModel is null)
            {
                return;
            }

            var newProjectFolderName = FolderNameTextBox.Text ?? string.Empty;
            var newFileName = FileNameTextBox.Text ?? string.Empty;
            var oldSuggestedFileName = viewModel.FileName;

            var folderChanged = !string.Equals(viewModel.ProjectFolderName, newProjectFolderName, StringComparison.Ordinal);
            if (folderChanged)
            {
                viewModel.ProjectFolderName = newProjectFolderName;
            }

            if (!string.Equals(viewModel.FileName, newFileName, StringComparison.Ordinal))
            {
                // Writes the file text when the folder is unchanged or the user edited the name,
                // then returns without touching the box.
                if (!folderChanged || !string.Equals(newFileName, oldSuggestedFileName, StringComparison.Ordinal))
                {
                    viewModel.FileName = newFileName;
                    return;
                }
            }

            // Example: folder "A" to "B", file box still "A1" (the old FileName); if the setter
            // makes FileName "B1", the box is rewritten to "B1".
            if (folderChanged && string.Equals(newFileName, oldSuggestedFileName, StringComparison.Ordinal))
            {
                FileNameTextBox.Text = viewModel.FileName;
            }
        }
        /// <summary>
        /// Builds a small modal Yes/No window in code; closing it without pressing a button yields
        /// false, the default of bool.
        /// </summary>
        private async Task<bool> ShowConfirmAsync(string title, string message)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 440,
                Height = 180,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var messageBlock = new TextBlock 
            { 
                Text = message, 
                TextWrapping = TextWrapping.Wrap,
                Classes = { "Heading3" },
                FontSize = 13,
                Margin = new Thickness(0,0,0,12)
            };
            
            var btnNo = new Button { Content = "아니요", Width = 86 };
            btnNo.Click += (_, __) => dialog.Close(false);
            
            var btnYes = new Button { Content = "예", Width = 86, Classes = { "Normal" } };
            btnYes.Click += (_, __) => dialog.Close(true);
            
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Children =
                {
                    btnNo,
                    btnYes
                }
            };
            
            dialog.Content = new Grid
            {
                Margin = new Thickness(16),
                RowDefinitions = new RowDefinitions("*,Auto"),
                Children =
                {
                    messageBlock,
                    panel
                }
            };
            // The message fills the star row and the buttons sit in the Auto row beneath it.
            Grid.SetRow(panel, 1);
            
            // The window is owned by this dialog, so CenterOwner places it over the dialog.
            return await dialog.ShowDialog<bool>(this);
        }
    }
}
