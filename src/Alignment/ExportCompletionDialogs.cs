/*
 * Shows a modal export-completion window built in code from an ExportCompletionOptions: a message,
 * the output folder, a list of up to five output file names, and buttons to open the folder or the
 * files. A button's click handler disables that button, then opens the folder through the
 * file-explorer launcher or opens the files through the caller's callback or the shell. If the
 * open step fails, a second small modal is shown over the completion window with the failure text.
 * The builder methods are static, and the only instance state is the launcher.
 */
using App.BluetoothTransfer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TiePoints;
using Workflows;

namespace Alignment
{
    public sealed class ExportCompletionDialogs
    {
        /// <summary>
        /// Used only by OpenFolderAsync; the result it returns decides whether a failure modal
        /// appears.
        /// </summary>
        private readonly IFileExplorerLauncher fileExplorerLauncher;

        /// <summary>
        /// When no launcher is passed in, the default FileExplorerLauncher is created, so callers
        /// only need to pass one to replace the folder-opening behaviour.
        /// </summary>
        public ExportCompletionDialogs(IFileExplorerLauncher? fileExplorerLauncher = null)
        {
            this.fileExplorerLauncher = fileExplorerLauncher ?? new FileExplorerLauncher();
        }

        /// <summary>
        /// Completes only when the completion window closes, because ShowDialog is awaited at the
        /// end. Any failure modals opened from its buttons are owned by this window, not by owner.
        /// </summary>
        public async Task ShowCompletionDialogAsync(Window owner, ExportCompletionOptions content)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(content);

            var exportWindow = new Window
            {
                Title = content.Title,
                Width = 620,
                MinWidth = 360,
                MaxWidth = 760,
                MaxHeight = 520,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var messageTextBlock = new TextBlock
            {
                Text = content.Message,
                TextWrapping = TextWrapping.Wrap
            };
            messageTextBlock.Classes.Add("label");
            messageTextBlock.FontSize = 13;
            messageTextBlock.Margin = new Thickness(0, 0, 0, 12);

            // A blank or whitespace folder path shows the fallback text instead of an empty cell,
            // so the row never collapses.
            var outputFolderTextBlock = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(content.OutputFolderPath)
                    ? "出力先を取得できませんでした。"
                    : content.OutputFolderPath,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0
            };
            outputFolderTextBlock.Classes.Add("label");
            outputFolderTextBlock.FontSize = 12;

            var outputFileTextBlock = new TextBlock
            {
                Text = CreateOutputFileText(content.OutputFilePaths),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 0
            };
            outputFileTextBlock.Classes.Add("label");
            outputFileTextBlock.FontSize = 12;
            // With null OutputFilePaths, `?.Count > 0` evaluates to false, so the file row is
            // hidden for both null and empty lists.
            outputFileTextBlock.IsVisible = content.OutputFilePaths?.Count > 0;

            // A two-column grid puts the labels in the Auto column and the wrapping paths in the
            // star column. MinWidth 0 on the path blocks lets long paths wrap instead of widening
            // the window past MaxWidth.
            var pathGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 10,
                RowSpacing = 8,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            pathGrid.Children.Add(new TextBlock
            {
                Text = "出力先：",
                Classes = { "label" },
                VerticalAlignment = VerticalAlignment.Top
            });
            Grid.SetColumn(outputFolderTextBlock, 1);
            pathGrid.Children.Add(outputFolderTextBlock);

            var outputFileLabelTextBlock = new TextBlock
            {
                Text = "ファイル：",
                Classes = { "label" },
                VerticalAlignment = VerticalAlignment.Top,
                IsVisible = content.OutputFilePaths?.Count > 0
            };
            Grid.SetRow(outputFileLabelTextBlock, 1);
            pathGrid.Children.Add(outputFileLabelTextBlock);

            Grid.SetRow(outputFileTextBlock, 1);
            Grid.SetColumn(outputFileTextBlock, 1);
            pathGrid.Children.Add(outputFileTextBlock);

            var bodyPanel = new StackPanel
            {
                Spacing = 10
            };
            bodyPanel.Children.Add(messageTextBlock);
            bodyPanel.Children.Add(pathGrid);

            var openFolderButton = CreateMenuButton("出力先を開く", true, 112);
            var openFilesButton = CreateMenuButton(
                content.OutputFilePaths?.Count == 1 ? "出力ファイルを開く" : "出力ファイルを開く",
                minWidth: 104);
            var confirmButton = CreateMenuButton("OK");

            // The button stays disabled until the open attempt and any failure modal it raises
            // have finished. This blocks repeated clicks from starting overlapping opens.
            openFolderButton.Click += async (_, _) =>
            {
                openFolderButton.IsEnabled = false;
                try
                {
                    await OpenFolderAsync(exportWindow, content.OutputFolderPath);
                }
                finally
                {
                    openFolderButton.IsEnabled = true;
                }
            };
            openFilesButton.Click += async (_, _) =>
            {
                openFilesButton.IsEnabled = false;
                try
                {
                    await OpenFilesAsync(exportWindow, content);
                }
                finally
                {
                    openFilesButton.IsEnabled = true;
                }
            };
            // Hidden unless the caller asks for the button and at least one path exists. The click
            // handler is still wired, so only visibility controls access.
            openFilesButton.IsVisible = content.ShowOpenFilesButton && content.OutputFilePaths?.Count > 0;
            confirmButton.Click += (_, _) => exportWindow.Close();

            var buttonPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttonPanel.Children.Add(openFilesButton);
            buttonPanel.Children.Add(openFolderButton);
            buttonPanel.Children.Add(confirmButton);

            // Gives every button the same left and top gap, so spacing stays even when the
            // WrapPanel moves a button to a new line in a narrow window.
            foreach (var control in buttonPanel.Children)
            {
                control.Margin = new Thickness(4, 4, 0, 0);
            }

            var rootPanel = new Grid
            {
                Margin = new Thickness(18),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 12
            };
            rootPanel.Children.Add(bodyPanel);
            rootPanel.Children.Add(buttonPanel);
            // Row 0 is the default, so only the button panel needs an explicit row.
            Grid.SetRow(buttonPanel, 1);

            exportWindow.Content = rootPanel;
            await exportWindow.ShowDialog(owner);
        }

        /// <summary>
        /// On success nothing is shown. On failure the text comes from CreateOutputFolderMessage,
        /// which may replace the launcher's message with a more specific one.
        /// </summary>
        private async Task OpenFolderAsync(Window owner, string? outputFolderPath)
        {
            var result = await fileExplorerLauncher.OpenFolderAsync(outputFolderPath);
            if (result.Succeeded)
            {
                return;
            }

            await ShowSimpleMessageModalAsync(
                owner,
                "出力先を開く",
                CreateOutputFolderMessage(outputFolderPath, result.Message));
        }

        /// <summary>
        /// A caller-supplied OpenFilesAsync callback takes precedence over the built-in shell
        /// opening. The callback gets an empty array instead of null, while OpenOutputFiles
        /// receives null as it is and reports it as a failure. A successful result's message is
        /// never shown.
        /// </summary>
        private async Task OpenFilesAsync(Window owner, ExportCompletionOptions content)
        {
            var openFilesAsync = content.OpenFilesAsync;
            var result = openFilesAsync is null
                ? OpenOutputFiles(content.OutputFilePaths)
                : await openFilesAsync(content.OutputFilePaths ?? Array.Empty<string>());

            if (result.Succeeded)
            {
                return;
            }

            await ShowSimpleMessageModalAsync(owner, "出力ファイルを開く", result.Message);
        }

        /// <summary>
        /// Blank paths are filtered out before and after taking the file name. The hidden count
        /// compares all non-blank paths with the names kept. For example, seven paths with one
        /// blank give six non-blank paths; five names are listed and the extra line reports 1 more.
        /// A path whose file name part is empty, such as one ending in a separator, is also counted
        /// as hidden.
        /// </summary>
        private static string CreateOutputFileText(IReadOnlyList<string>? outputFilePaths)
        {
            var validPaths = outputFilePaths?
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(Path.GetFileName)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Take(5)
                .ToList() ?? new List<string>();

            if (validPaths.Count == 0)
            {
                return string.Empty;
            }

            // Counts non-blank paths over the whole input, not only the filtered names, because
            // Take(5) has already cut the list.
            var hiddenCount = (outputFilePaths?.Count(path => !string.IsNullOrWhiteSpace(path)) ?? 0) - validPaths.Count;
            var fileListText = string.Join(Environment.NewLine, validPaths.Select(filePath => "・" + filePath));

            return hiddenCount > 0
                ? $"{fileListText}{Environment.NewLine}ほか {hiddenCount}件"
                : fileListText;
        }

        /// <summary>
        /// Returns failure when nothing opened or when any path was missing or unresolvable, even
        /// if some files did open. Blank entries are skipped without being reported.
        /// </summary>
        private static ExportCompletionOpenFilesResult OpenOutputFiles(IReadOnlyList<string>? filePaths)
        {
            if (filePaths is null || filePaths.Count == 0)
            {
                return ExportCompletionOpenFilesResult.CreateFailure("開く出力ファイルがありません。");
            }

            var openedCount = 0;
            var missingPaths = new List<string>();

            foreach (var filePath in filePaths)
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    continue;
                }

                string fullPath;
                // Paths that cannot be resolved are reported as missing, using the raw text,
                // instead of ending the loop.
                try
                {
                    fullPath = Path.GetFullPath(filePath);
                }
                catch (Exception exception) when (
                    exception is ArgumentException ||
                    exception is NotSupportedException ||
                    exception is PathTooLongException)
                {
                    missingPaths.Add(filePath);
                    continue;
                }

                if (!File.Exists(fullPath))
                {
                    missingPaths.Add(fullPath);
                    continue;
                }

                // UseShellExecute makes the operating system open each file with its associated
                // application. The first exception stops the loop, and the failure names only that
                // file, even if earlier files already opened.
                try
                {
                    Process.Start(new ProcessStartInfo(fullPath)
                    {
                        UseShellExecute = true
                    });
                    openedCount++;
                }
                catch (Exception exception)
                {
                    return ExportCompletionOpenFilesResult.CreateFailure("ファイルを開けませんでした: " + fullPath + "：" + exception.Message);
                }
            }

            // Reached when every entry was blank, unresolvable or missing.
            if (openedCount == 0)
            {
                return ExportCompletionOpenFilesResult.CreateFailure("開く対象のファイルが見つかりませんでした。");
            }

            return missingPaths.Count > 0
                ? ExportCompletionOpenFilesResult.CreateFailure($"ファイルを{openedCount}件開きました。見つからないファイル: {string.Join("、", missingPaths)}")
                : ExportCompletionOpenFilesResult.CreateSuccess($"ファイルを{openedCount}件開きました。");
        }

        /// <summary>
        /// Checks the folder again after the launcher fails, to choose the message. A blank path or
        /// a folder that does not exist gets a specific text, and only the remaining case includes
        /// the launcher's own message.
        /// </summary>
        private static string CreateOutputFolderMessage(string? outputFolderPath, string message)
        {
            if (string.IsNullOrWhiteSpace(outputFolderPath))
            {
                return "出力先を取得できませんでした。";
            }

            if (!Directory.Exists(outputFolderPath))
            {
                return "出力先フォルダが見つかりません: " + outputFolderPath;
            }

            return "出力先フォルダを開けませんでした: " + outputFolderPath + "：" + message;
        }

        /// <summary>
        /// Shared failure modal. It is sized by its content up to the width set here and is owned
        /// by the completion window, so the completion window stays blocked until it is dismissed.
        /// </summary>
        private static async Task ShowSimpleMessageModalAsync(Window owner, string title, string message)
        {
            var modalWindow = new Window
            {
                Title = title,
                Width = 480,
                MinWidth = 360,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var messageTextBlock = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            };
            messageTextBlock.Classes.Add("label");
            messageTextBlock.FontSize = 13;

            var confirmButton = CreateMenuButton("OK", true, 86);
            confirmButton.Click += (_, _) => modalWindow.Close();

            var bodyPanel = new Grid
            {
                Margin = new Thickness(16),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                RowSpacing = 12
            };
            bodyPanel.Children.Add(messageTextBlock);
            bodyPanel.Children.Add(confirmButton);
            Grid.SetRow(confirmButton, 1);
            confirmButton.HorizontalAlignment = HorizontalAlignment.Right;

            modalWindow.Content = bodyPanel;
            await modalWindow.ShowDialog(owner);
        }

        /// <summary>
        /// isDefault only adds the "primary" style class. It does not set Button.IsDefault, so
        /// Enter is not bound by this method.
        /// </summary>
        private static Button CreateMenuButton(
            string content,
            bool isDefault = false,
            double minWidth = 86d)
        {
            var button = new Button
            {
                Content = content,
                MinWidth = minWidth,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            if (isDefault)
            {
                button.Classes.Add("primary");
            }

            return button;
        }
    }
}
