/*
 * Keyboard, pointer and window-closing events in the main view are turned into view-model actions
 * here, along with opening files and folders in the platform file browser and showing the
 * object-properties panel. Submitting, cancelling and profile switches then hide the virtual
 * keypad, refresh its toggle and schedule scrolling and command-box focus. Mobile and desktop take
 * different paths: desktop uses a separate properties window and the launcher directly, while
 * mobile hosts properties content inside the view and reaches the launcher through
 * SelectFileInExplorerAsync.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using App.BluetoothTransfer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Localization;
using GalriNor.App.Services.Shell;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private async void OnSpecialCalcFormatSummaryTapped(object? sender, RoutedEventArgs e)
    {
        TextBox commandInput = GetCommandInput();
        // Focus goes to the command input rather than the tapped element, so typing continues in
        // the command box.
        await FocusInputAsync(commandInput);
        e.Handled = true;
    }

    private async void OnCalculationInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is TextBox textBox && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (e.Key == Key.A)
            {
                textBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.C)
            {
                // Ctrl+C here refocuses the same box with the caret moved to the end, and the key
                // is marked handled.
                await FocusInputAsync(textBox);
                e.Handled = true;
            }
        }
    }

    private async void OnNumericInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Space submits when the command manager allows it, and also when there is no view model,
        // because the null case falls back to true.
        if (e.Key == Key.Enter || (e.Key == Key.Space && (ViewModel?.CommandManager.ShouldSubmitCommandLineOnSpace ?? true)))
        {
            if (sender is TextBox textBox && ViewModel != null)
            {
                // The box's text is copied into the command line before execution, so the command
                // runs on what was typed here; a null Text becomes an empty string.
                ViewModel.CommandLine.InputText = textBox.Text ?? string.Empty;
            }

            ViewModel?.ExecuteCommandLine.Execute(null);
            e.Handled = true;
            ScheduleScrollToBottom();
            virtualKeypad.Hide();
            UpdateKeypadToggle();
            ScheduleCommandBoxFocus();
        }
        else if (e.Key == Key.Escape)
        {
            await CancelCommandInputAsync(true);
            virtualKeypad.Hide();
            UpdateKeypadToggle();
            e.Handled = true;
        }
    }

    private async void OnUnifiedNumericMuteChecked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string tag)
        {
            // The button's string Tag is the input that gets submitted; other senders and
            // non-string tags are ignored.
            await SubmitInputAsync(tag);
        }
    }

    /// <summary>
    /// Closing is cancelled first and completed only through ConfirmExitAndCloseAsync, because an async
    /// handler cannot hold the close open while it awaits.
    /// </summary>
    internal async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Returning without setting Cancel lets the close go ahead, both during text editing and
        // when no view model is bound.
        if (isTextEditing || ViewModel == null)
        {
            return;
        }

        e.Cancel = true;
        // When the survey-info dialog is brought back to the front, the close stays cancelled and
        // no exit confirmation starts.
        if (TryReactivateSurveyInfoDialog())
        {
            return;
        }

        // isConfirmingExit acts as a re-entry guard here, so repeated close requests while a close is
        // in progress are ignored.
        if (isConfirmingExit)
        {
            return;
        }

        isConfirmingExit = true;
        try
        {
            await ViewModel.ConfirmExitAndCloseAsync();
        }
        finally
        {
            isConfirmingExit = false;
        }
    }

    private async void OnKeyDownAsync(object? sender, KeyEventArgs e)
    {
        // The checks run in a fixed order, and the first match wins: F1 help, Escape dismissing an
        // overlay, function-key commands, keys from a text box, sketchpad keys, Alt shortcuts,
        // then Escape and Enter or Space on the command line.
        if (e.Key == Key.F1 && e.KeyModifiers == KeyModifiers.None)
        {
            MainWindowViewModel viewModel = ViewModel;
            if (viewModel != null)
            {
                await viewModel.ShowActiveCommandHelpAsync();
                e.Handled = true;
                ScheduleCommandBoxFocus();
            }
        }
        else if (e.Key == Key.Escape && TryDismissOverlay())
        {
            e.Handled = true;
            ScheduleCommandBoxFocus();
        }
        else if (TryGetFunctionKeyCommand(e, out string ctrlCommand))
        {
            MainWindowViewModel viewModel = ViewModel;
            if (viewModel != null)
            {
                await viewModel.SwitchProfileAsync(ctrlCommand, true);
                e.Handled = true;
                ScheduleScrollToBottom();
                ScheduleCommandBoxFocus();
            }
        }
        else if (e.Source is TextBox)
        {
            // For keys from a text box, only the keypad is hidden and the event is not marked
            // handled, so the box's own handlers still see Enter and Escape.
            if (e.Key == Key.Enter || e.Key == Key.Escape)
            {
                virtualKeypad.Hide();
                UpdateKeypadToggle();
            }
        }
        else if (!TryHandleSketchpadKey(e))
        {
            if (TryGetAltShortcut(e, out string altCommand))
            {
                // An Alt shortcut runs only if the view model reports the command as enabled, and
                // a missing view model counts as disabled.
                if (ViewModel?.IsCommandEnabled(altCommand) ?? false)
                {
                    await ViewModel.SwitchProfileAsync(altCommand, true);
                    e.Handled = true;
                    ScheduleScrollToBottom();
                    ScheduleCommandBoxFocus();
                }
            }
            else if (e.Key == Key.Escape)
            {
                await CancelCommandInputAsync(false);
                virtualKeypad.Hide();
                UpdateKeypadToggle();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter || (e.Key == Key.Space && (ViewModel?.CommandManager.ShouldSubmitCommandLineOnSpace ?? true)))
            {
                ViewModel?.ExecuteCommandLine.Execute(null);
                e.Handled = true;
                ScheduleScrollToBottom();
                virtualKeypad.Hide();
                UpdateKeypadToggle();
                ScheduleCommandBoxFocus();
            }
        }
    }

    private async Task<FileExplorerLaunchResult> OpenFileInExplorerAsync(string filePath)
    {
        FileExplorerLaunchResult result;
        if (IsMobileEnvironment())
        {
            string directoryPath;
            try
            {
                string path = Path.GetFullPath(filePath);
                // Relative paths are resolved against the current directory before the folder is
                // taken.
                directoryPath = File.Exists(path) ? Path.GetDirectoryName(path) : Path.GetDirectoryName(path);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                result = FileExplorerLaunchResult.CreateFailure(StringTable.dnw(), ex);
                return result;
            }

            // A path with no parent folder, such as a root, yields a null or empty directory and
            // is reported as a failure without calling the launcher.
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                result = FileExplorerLaunchResult.CreateFailure(StringTable.dnX(), null);
                return result;
            }

            result = await SelectFileInExplorerAsync(directoryPath, filePath);
            return result;
        }

        result = await new FileExplorerLauncher().RevealFileAsync(filePath);
        return result;
    }

    /// <summary>
    /// Shows the folder in the platform's file browser, with the file selected when one is given.
    /// </summary>
    private Task<FileExplorerLaunchResult> SelectFileInExplorerAsync(string folderPath, string? filePath)
    {
        var launcher = new FileExplorerLauncher();
        // A blank file path (null, empty or whitespace only) opens the folder itself; otherwise
        // the file is revealed.
        return string.IsNullOrWhiteSpace(filePath)
            ? launcher.OpenFolderAsync(folderPath)
            : launcher.RevealFileAsync(filePath);
    }

    /// <summary>
    /// Focus is set once pending layout has run, with the caret at the end of the text.
    /// </summary>
    private async Task FocusInputAsync(TextBox textBox)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            textBox.Focus();
            // The caret goes to the end of the text, or to 0 when Text is null.
            textBox.CaretIndex = textBox.Text?.Length ?? 0;
        }, DispatcherPriority.Background);
    }

    private async Task<FileExplorerLaunchResult> OpenFolderInExplorerAsync(string folderPath)
    {
        FileExplorerLaunchResult result;
        if (IsMobileEnvironment())
        {
            // Passing a null file path makes SelectFileInExplorerAsync open the folder, so both
            // branches end in OpenFolderAsync.
            result = await SelectFileInExplorerAsync(folderPath, null);
        }
        else
        {
            result = await new FileExplorerLauncher().OpenFolderAsync(folderPath);
        }

        return result;
    }

    private async Task OnPendingFileToastActionClicked(string fileName)
    {
        MainWindowViewModel viewModel = ViewModel;
        if (viewModel == null)
        {
            return;
        }

        // The file name from the toast is passed to SwitchProfileAsync as the command to run.
        await viewModel.SwitchProfileAsync(fileName, true);
        ScheduleScrollToBottom();
        ScheduleCommandBoxFocus();
    }

    private async void ShowObjectProperties()
    {
        if (!IsMobileEnvironment())
        {
            // Only one desktop properties window is kept in objectPropertiesWindow; later calls
            // rebind its DataContext and bring it forward instead of opening another.
            if (objectPropertiesWindow == null)
            {
                objectPropertiesWindow = new ObjectPropertiesWindow
                {
                    DataContext = ViewModel?.ObjectPropertiesWindow
                };
                objectPropertiesWindow.Closed += OnDialogWindowClosed;
                objectPropertiesWindow.Show(DialogOwner);
                // Activating the owner afterwards leaves focus on the main window while the new
                // properties window stays open.
                Dispatcher.UIThread.Post(ActivateOwnerWindow, DispatcherPriority.Background);
            }
            else
            {
                objectPropertiesWindow.DataContext = ViewModel?.ObjectPropertiesWindow;
                Dispatcher.UIThread.Post(ActivateDialogWindow, DispatcherPriority.Background);
            }

            return;
        }

        // On mobile, when the viewport already hosts the properties command, its content is
        // rebound and focused instead of a new dialog being opened.
        if (ViewportBorder.IsVisible && string.Equals(activeCommandName, StringTable.Beh(), StringComparison.OrdinalIgnoreCase))
        {
            Control? target = contentHost.Content as Control;
            if (target != null)
            {
                target.DataContext = ViewModel?.ObjectPropertiesWindow;
                Dispatcher.UIThread.Post(() => target.Focus(), DispatcherPriority.Background);
            }

            return;
        }

        var propertiesContent = new ObjectPropertiesContent
        {
            DataContext = ViewModel?.ObjectPropertiesWindow,
            ShowQuickSelectAsync = ShowQuickSelectDialogAsync
        };
        // The properties content gets a quick-select callback, and both dialog callbacks are left
        // empty, so nothing runs when the dialog returns.
        propertiesContent.Classes.Add(StringTable.BeE());

        await ShowControlDialogWhenVisible<object>(StringTable.Beh(), propertiesContent, _ => { }, _ => { }, new Size(372.0, 620.0), true, true, false, true);
    }
}
