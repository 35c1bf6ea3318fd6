/*
 * Hosts the save-as content in a window and supplies dialog services the content cannot show by
 * itself. The constructor routes the content's close request to closing this window with the
 * chosen result. It also assigns a folder picker and an overwrite prompt. The new-folder-name and
 * delete-folder delegates are left unset, so the content uses its own fallbacks for those.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SaveAsDialog : Window
{
    public SaveAsDialog()
    {
        InitializeComponent();

        // Wiring happens only when the content is a SaveAsDialogContent; with any other content no
        // delegates are assigned and its close requests are not observed.
        if (Content is SaveAsDialogContent content)
        {
            content.RequestClose += OnRequestClose;
            content.BrowseFolderAsync = path => PickFolderAsync(content, path);
            content.ConfirmOverwriteAsync = ConfirmOverwriteAsync;
        }
    }

    private async Task<SaveAsFolderSelection?> PickFolderAsync(Control owner, string currentFolder)
    {
        string? folder = await CustomPickerPanelHost.PickFolderByTitleAsync(owner,
            "バックアップ保存先フォルダ",
            currentFolder,
            "フォルダ",
            "選択",
            920,
            600);
        // A blank or whitespace-only answer counts as a cancelled pick and yields null; otherwise
        // the folder is returned with a null bookmark.
        return string.IsNullOrWhiteSpace(folder)
            ? null
            : new SaveAsFolderSelection(folder, null);
    }

    private async Task<bool> ConfirmOverwriteAsync(string path)
    {
        var dialog = new Window
        {
            Title = "確認",
            Width = 460,
            Height = 180,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var message = new TextBlock
        {
            Text = "次のファイルは既に存在します。上書きしますか？" + path,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 12)
        };
        message.Classes.Add("dialog-message");

        var yes = new Button
        {
            Content = "キャンセル",
            Width = 86
        };
        // The yes button closes the prompt with false and the no button with true, so a true
        // result means the existing file may be overwritten.
        yes.Click += (_, _) => dialog.Close(false);

        var no = new Button
        {
            Content = "上書き",
            Width = 86
        };
        no.Classes.Add("accent");
        no.Click += (_, _) => dialog.Close(true);

        dialog.Content = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                message,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { yes, no }
                }
            }
        };
        // Places the button row in the Auto-sized second row; without this both children stay in
        // row 0 and overlap the message.
        Grid.SetRow(((StackPanel)((Grid)dialog.Content).Children[1]), 1);

        // Shown modal over this dialog, so the save flow in the content waits here until the
        // prompt closes.
        return await dialog.ShowDialog<bool>(this);
    }

    private void OnRequestClose(SaveAsDialogResult? result)
    {
        // The content passes null for Cancel, which closes the window without a result.
        Close(result);
    }
}
