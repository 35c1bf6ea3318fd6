/*
 * Code-behind for the main view's command line, clipboard, file export, back/exit handling and
 * Android permission prompt. SubmitInputAsync is the hub: virtual-keypad keys and the repeat
 * button's press-and-hold timer both send it key strings, which it turns into edits of
 * CommandLine.InputText, command execution or cancellation. CancelCommandInputAsync is shared by
 * the cancel key and ConfirmExitAsync. Most paths end by scheduling focus back to the command box
 * so typing continues there.
 */
using System;
using System.Threading.Tasks;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Threading;
using Collections;
using Localization;
using Platform;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Clears the text first when asked, then cancels the canvas's pending input before awaiting
    /// the view model's command cancel, and only then refreshes scrolling, keypad and focus.
    /// </summary>
    private async Task CancelCommandInputAsync(bool clearInput)
    {
        MainWindowViewModel viewModel = ViewModel;
        if (viewModel == null)
        {
            return;
        }
        if (clearInput)
        {
            viewModel.CommandLine.InputText = string.Empty;
        }
        cadCanvas.CancelPendingInput();
        await viewModel.CancelActiveCommandAsync();
        ScheduleScrollToBottom();
        virtualKeypad.Hide();
        UpdateKeypadToggle();
        ScheduleCommandBoxFocus();
    }

    /// <summary>
    /// When nothing is selected the whole box text is copied; if both are empty, or the view has no
    /// top-level clipboard, nothing is written.
    /// </summary>
    private async Task CopySelectionToClipboardAsync(TextBox textBox)
    {
        string text = textBox.SelectedText;
        if (string.IsNullOrEmpty(text))
        {
            text = textBox.Text ?? string.Empty;
        }
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            return;
        }
        await clipboard.SetValueAsync<string>(DataFormat.Text, text);
    }

    private async Task CopyTextToClipboardAsync(string text)
    {
        IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null)
        {
            return;
        }
        await clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Returns null when the dialog yields a blank path; otherwise File.Create truncates any
    /// existing file and the text is written as UTF-8 with no byte-order mark.
    /// </summary>
    private async Task<string> WriteTextToPickedFileAsync(string suggestedName, string text)
    {
        string path = await ShowSaveAsFileDialogAsync(
            StringTable.dnU(),
            string.IsNullOrWhiteSpace(suggestedName) ? StringTable.dnu() : suggestedName,
            StringTable.dnu(),
            new ArrayReadOnlyList<SaveAsFileTypeOption>(new SaveAsFileTypeOption[]
            {
                new SaveAsFileTypeOption(SaveAsFileTypeKind.DxfSheet, StringTable.dmu(), StringTable.bId()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.AllFiles, StringTable.dls(), string.Empty)
            }),
            SaveAsFileTypeKind.DxfSheet,
            StringTable.bId(),
            true);
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // The path is returned from inside both await-using blocks, so the writer and stream are
        // disposed, flushing the text, before the caller gets it.
        await using (System.IO.Stream stream = System.IO.File.Create(path))
        {
            await using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                await writer.WriteAsync(text);
                return path;
            }
        }
    }

    /// <summary>
    /// Copies the table file's FullPath to the chosen path rather than writing new content; null
    /// means no path was picked.
    /// </summary>
    private async Task<string> PickPlotStyleTableFileAsync(PlotStyleTableFileViewModel plotStyleFile)
    {
        string path = await ShowSaveAsFileDialogAsync(
            StringTable.dnV(),
            plotStyleFile.Name,
            StringTable.dnv(),
            new ArrayReadOnlyList<SaveAsFileTypeOption>(new SaveAsFileTypeOption[]
            {
                new SaveAsFileTypeOption(SaveAsFileTypeKind.PlotStyleTable, StringTable.dnW(), StringTable.bJu()),
                new SaveAsFileTypeOption(SaveAsFileTypeKind.AllFiles, StringTable.dls(), string.Empty)
            }),
            SaveAsFileTypeKind.PlotStyleTable,
            StringTable.bJu(),
            true);
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // The target folder is created first so File.Copy does not fail on a missing directory; an
        // existing file there is overwritten.
        string directoryName = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directoryName))
        {
            System.IO.Directory.CreateDirectory(directoryName);
        }
        System.IO.File.Copy(plotStyleFile.FullPath, path, overwrite: true);
        return path;
    }

    /// <summary>
    /// True means one step below took the back/exit request; false means nothing here took it,
    /// which is always the case outside a mobile environment. The order matters: overlay first,
    /// then canvas interaction, then an active toolbar command, and last the pending-action gate.
    /// </summary>
    private async Task<bool> ConfirmExitAsync()
    {
        if (!IsMobileEnvironment())
        {
            return false;
        }
        if (TryDismissOverlay())
        {
            ScheduleCommandBoxFocus();
            return true;
        }
        if (cadCanvas.TryCancelInteraction())
        {
            ViewModel?.ShowReadyStatus();
            ScheduleCommandBoxFocus();
            return true;
        }
        if (ViewModel == null)
        {
            return false;
        }
        if (isToolbarVisible)
        {
            await CancelCommandInputAsync(false);
            return true;
        }
        // The gate gets TryInvokePendingAction and CloseOverlayAsync, and its result becomes this
        // method's answer.
        return await AsyncGate.RunConditionalAsync(new Func<bool>(TryInvokePendingAction), new Func<Task>(CloseOverlayAsync));
    }

    /// <summary>
    /// TryHandleInputText gets the first look at every key; if it declines, the key is matched
    /// against the special keys in turn and any other key is appended as text.
    /// </summary>
    private async Task SubmitInputAsync(string commandKey)
    {
        MainWindowViewModel viewModel = ViewModel;
        if (viewModel == null)
        {
            return;
        }
        if (TryHandleInputText(commandKey))
        {
            return;
        }
        if (commandKey == StringTable.aRO())
        {
            viewModel.ExecuteCommandLine.Execute(null);
            ScheduleScrollToBottom();
            virtualKeypad.Hide();
            UpdateKeypadToggle();
            ScheduleCommandBoxFocus();
            return;
        }
        if (commandKey == StringTable.aRo())
        {
            await CancelCommandInputAsync(true);
            virtualKeypad.Hide();
            UpdateKeypadToggle();
            return;
        }
        // This key trims one character from the end, e.g. "LINE" becomes "LIN"; an empty line
        // stays empty, since the length check guards Substring.
        if (commandKey == StringTable.aRn())
        {
            if (TryApplyTextInput(commandKey, viewModel))
            {
                return;
            }
            if (viewModel.CommandLine.InputText.Length > 0)
            {
                CommandLineViewModel commandLine = viewModel.CommandLine;
                string text = viewModel.CommandLine.InputText;
                commandLine.InputText = text.Substring(0, text.Length - 1);
            }
            ScheduleCommandBoxFocus();
            return;
        }
        if (commandKey == StringTable.BBo())
        {
            if (TryApplyTextInput(commandKey, viewModel))
            {
                return;
            }
            viewModel.CommandLine.InputText = string.Empty;
            ScheduleCommandBoxFocus();
            return;
        }
        if (commandKey == StringTable.BCK())
        {
            if (TryApplyTextInput(commandKey, viewModel))
            {
                return;
            }
            ScheduleCommandBoxFocus();
            return;
        }
        // With ShouldSubmitCommandLineOnSpace set, this key runs the command line like the submit
        // key, but unlike it keeps focus scheduling after the keypad hides; otherwise it is
        // appended as the bDQ text unless TryApplyTextInput consumes it.
        if (commandKey == StringTable.BBn())
        {
            if (viewModel.CommandManager.ShouldSubmitCommandLineOnSpace)
            {
                viewModel.ExecuteCommandLine.Execute(null);
                ScheduleScrollToBottom();
                virtualKeypad.Hide();
                UpdateKeypadToggle();
            }
            else if (!TryApplyTextInput(commandKey, viewModel))
            {
                viewModel.CommandLine.InputText += StringTable.bDQ();
            }
            ScheduleCommandBoxFocus();
            return;
        }
        if (!TryApplyTextInput(commandKey, viewModel))
        {
            viewModel.CommandLine.InputText += commandKey;
        }
        ScheduleCommandBoxFocus();
    }

    /// <summary>
    /// Shows the permission dialog at most once per view instance, since hasRequestedPermissions is
    /// set before the dialog is awaited, and skips it entirely when settings record a completed
    /// prompt or permissions are already granted.
    /// </summary>
    private async Task RequestAndroidPermissionsAsync()
    {
        if (!IsMobileEnvironment() || hasRequestedPermissions)
        {
            return;
        }
        IPlatformPermissions permissions = PermissionService.Current;
        if (!permissions.IsSupported)
        {
            return;
        }
        SettingsStore settingsStore = new SettingsStore();
        AppSettings appSettings = settingsStore.Load();
        if (appSettings.AndroidPermissionsPromptCompleted || permissions.RequiredPermissionsGranted)
        {
            hasRequestedPermissions = true;
            // Already-granted permissions without the stored flag get the flag saved now, so later
            // launches skip straight out.
            if (!appSettings.AndroidPermissionsPromptCompleted && permissions.RequiredPermissionsGranted)
            {
                appSettings.AndroidPermissionsPromptCompleted = true;
                settingsStore.Save(appSettings);
            }
            return;
        }
        hasRequestedPermissions = true;
        await ShowPermissionsDialogAsync();
        if (permissions.RequiredPermissionsGranted)
        {
            // Settings are reloaded after the dialog so the save starts from the stored state
            // rather than the copy loaded before it.
            appSettings = settingsStore.Load();
            appSettings.AndroidPermissionsPromptCompleted = true;
            settingsStore.Save(appSettings);
        }
    }

    private async void OnRepeatButtonPointerReleased(object sender, PointerReleasedEventArgs e)
    {
        if (sender != (object)repeatingButton)
        {
            return;
        }
        // isRepeating only turns true on the first timer tick, so a release before that tick
        // counts as a tap and sends one trim key here.
        bool wasTap = !isRepeating;
        StopRepeat();
        e.Pointer.Capture(null);
        e.Handled = true;
        if (!wasTap)
        {
            return;
        }
        await SubmitInputAsync(StringTable.aRn());
    }

    /// <summary>
    /// The first tick switches the timer to RepeatInterval and each tick sends one trim key; a
    /// missing, disabled or hidden button stops the repeat.
    /// </summary>
    private async void OnRepeatTimerTick(object sender, EventArgs e)
    {
        Button button = repeatingButton;
        if (button == null || !button.IsEnabled || !button.IsVisible)
        {
            StopRepeat();
            return;
        }
        if (!isRepeating)
        {
            isRepeating = true;
            repeatTimer.Interval = RepeatInterval;
        }
        await SubmitInputAsync(StringTable.aRn());
        // Checked after the await because a release or another press can change repeatingButton
        // while the key is being handled.
        if (repeatingButton == null || repeatingButton != button)
        {
            StopRepeat();
        }
    }
}
