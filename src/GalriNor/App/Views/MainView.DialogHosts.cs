using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using CadImport;
using CloudSync2;
using Core;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services.Shell;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Hosts of the dialogs that the view model asks for and no other piece shows: on mobile the
/// dialog's content goes into a control dialog, elsewhere the dialog window opens modally over
/// DialogOwner.
/// </summary>
public partial class MainView
{
    // Choice texts answer their own names, as Strings does.
    private const string DownloadAsCopy = nameof(DownloadAsCopy);
    private const string OverwriteLocal = nameof(OverwriteLocal);
    private const string KeepLocal = nameof(KeepLocal);

    private async Task<LayerThawDialogResult> ShowLayerThawDialogAsync(CadDrawing drawing)
    {
        var closure = new LayerThawClosure { ViewModel = new LayerThawDialogViewModel(drawing) };
        if (IsMobileEnvironment())
        {
            return await ShowControlDialog<LayerThawDialogResult>(
                string.Empty,
                new LayerThawDialogContent(closure.ViewModel),
                closure.Subscribe,
                closure.Unsubscribe,
                new Size(420, 460),
                true,
                true,
                false,
                false);
        }

        return await new LayerThawDialog(closure.ViewModel).ShowDialog<LayerThawDialogResult>(DialogOwner);
    }

    private async Task RunLayerPropertiesDialogAsync(CadDrawing drawing)
    {
        var viewModel = new LayerPropertiesDialogViewModel(drawing);
        if (IsMobileEnvironment())
        {
            // The layer list has no close request of its own; the panel's close button ends it.
            await ShowControlDialog<object?>(
                string.Empty,
                new LayerPropertiesDialogContent(viewModel),
                _ => { },
                _ => { },
                new Size(900, 560),
                true,
                false,
                false,
                true);
            return;
        }

        await new LayerPropertiesDialog { DataContext = viewModel }.ShowDialog(DialogOwner);
    }

    private async Task<LineWeightSettingsResult?> ShowLineWeightSettingsDialogAsync(
        bool isDisplayEnabled,
        string defaultLineWeight,
        IEnumerable<string> lineWeightOptions)
    {
        // The options go in before the default, so the default finds its item.
        var dialog = new LineWeightSettingsDialog
        {
            LineWeightOptions = lineWeightOptions,
            DefaultLineWeight = defaultLineWeight,
            IsDisplayEnabled = isDisplayEnabled
        };
        // A window closed without a result gives null.
        return await dialog.ShowDialog<LineWeightSettingsResult?>(DialogOwner);
    }

    private async Task ShowCloudSyncDialogAsync(CloudSyncViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            // The delegate is kept in a variable so the unsubscribe removes the very delegate that
            // the subscribe added; a new lambda there would remove nothing.
            Action? close = null;
            await ShowControlDialog<bool>(
                string.Empty,
                new CloudSyncDialogContent { DataContext = viewModel },
                handler =>
                {
                    close = () => handler(true);
                    viewModel.RequestClose += close;
                },
                _ => viewModel.RequestClose -= close,
                new Size(640, 480),
                true,
                true,
                false,
                false);
            return;
        }

        var dialog = new CloudSyncDialog { DataContext = viewModel };
        // The handler is removed in finally, even if showing fails, so a later RequestClose does
        // not reach this window.
        viewModel.RequestClose += dialog.CloseDialog;
        try
        {
            await dialog.ShowDialog(DialogOwner);
        }
        finally
        {
            viewModel.RequestClose -= dialog.CloseDialog;
        }
    }

    /// <summary>
    /// Lists the cloud projects as choices; a dismissed dialog or Cancel gives null.
    /// </summary>
    private async Task<CloudItemInfo?> ShowCloudProjectsDialogAsync(IReadOnlyList<CloudItemInfo> projects)
    {
        // Choice clicks go through this multicast field, and a click before any handler subscribes
        // is dropped.
        Action<CloudItemInfo?>? callback = null;
        // Cancel is appended last with a null value, so it gives the same result as dismissing the
        // dialog.
        var choices = projects
            .Select(project => (project.Name, false, (CloudItemInfo?)project))
            .Append(("Cancel", false, (CloudItemInfo?)null))
            .ToList();
        var content = BuildChoiceLayout<CloudItemInfo?>(
            null,
            string.Empty,
            choices,
            choice => callback?.Invoke(choice));
        // The height grows by 44 per project from 160 and stops at 600: 5 projects give 380, and
        // 10 or more give 600.
        return await ShowControlDialog<CloudItemInfo?>(
            string.Empty,
            content,
            handler => callback += handler,
            handler => callback -= handler,
            new Size(460, Math.Min(600, 160 + 44 * projects.Count)),
            true,
            true,
            false,
            false);
    }

    /// <summary>
    /// Asks how to pull a project whose local files differ from the cloud: overwrite them
    /// (Second), download into a copy folder (SecondAlt), keep them and skip (FirstAlt) or stop
    /// (First). A dismissed dialog stops, like Cancel.
    /// </summary>
    private async Task<CloudConflictResolution> ShowCloudSyncConflictDialogAsync(ProjectConflict conflict)
    {
        Action<CloudConflictResolution>? callback = null;
        // Only the count and at most the first 8 file names are shown; 20 conflicting files give a
        // count of 20 and 8 listed names.
        var message = $"{conflict.ProjectName}: {conflict.ConflictingFiles.Count}"
            + Environment.NewLine + string.Join(Environment.NewLine, conflict.ConflictingFiles.Take(8));
        var content = BuildChoiceLayout<CloudConflictResolution>(
            string.Empty,
            message,
            [
                (DownloadAsCopy, true, CloudConflictResolution.SecondAlt),
                (OverwriteLocal, false, CloudConflictResolution.Second),
                (KeepLocal, false, CloudConflictResolution.FirstAlt),
                ("Cancel", false, CloudConflictResolution.First)
            ],
            choice => callback?.Invoke(choice));
        return await ShowControlDialog<CloudConflictResolution>(
            string.Empty,
            content,
            handler => callback += handler,
            handler => callback -= handler,
            new Size(560, 300),
            true,
            true,
            false,
            false);
    }

    private Task<FileOpenResult> OpenLocalFileAsync(string filePath) =>
        global::Workflows.FileOpenerService.Current.OpenFileAsync(filePath);

    /// <summary>
    /// The tracking window stays open beside the drawing, which feeds it the pointer location
    /// through trackElevationDialog; a second request brings the open one to the front. The task
    /// ends when the window closes.
    /// </summary>
    private async Task ShowTrackElevationDialogAsync(TrackElevationDialogViewModel viewModel)
    {
        // A second call brings the window forward and returns at once; only the call that opened
        // it waits for it to close.
        if (trackElevationDialog is not null)
        {
            trackElevationDialog.Activate();
            return;
        }

        var closed = new TaskCompletionSource();
        var dialog = new TrackElevationDialog(viewModel);
        trackElevationDialog = dialog;
        trackElevationViewModel = viewModel;
        dialog.Closed += (_, _) =>
        {
            // The fields are cleared only if they still point at this window, so a late Closed
            // from an older window cannot drop a newer one.
            if (ReferenceEquals(trackElevationDialog, dialog))
            {
                trackElevationDialog = null;
                trackElevationViewModel = null;
            }

            closed.TrySetResult();
        };
        // The window is non-modal, so the drawing stays usable while it is open.
        dialog.Show(DialogOwner);
        await closed.Task;
    }

    private async Task ShowTinEditorDialogAsync(TinEditorDialogViewModel viewModel)
    {
        // This host switches on ShouldShowKeypad, not IsMobileEnvironment as the others do.
        if (ShouldShowKeypad())
        {
            Action? close = null;
            TaskCompletionSource? pick = null;
            Action pickStarted = () =>
            {
                // Continuations run asynchronously, so completing the wait from the pick-finished
                // event does not run the rest of the guarded task inside that event.
                var wait = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                pick = wait;
                // The guarded run lasts until the pick finishes or the dialog closes.
                _ = RunGuardedAsync(() => wait.Task);
            };
            Action pickFinished = () => pick?.TrySetResult();
            viewModel.RequestPickStarted += pickStarted;
            viewModel.RequestPickFinished += pickFinished;
            try
            {
                await ShowControlDialog<bool>(
                    string.Empty,
                    new TinEditorDialogContent(viewModel),
                    handler =>
                    {
                        close = () => handler(true);
                        viewModel.RequestClose += close;
                    },
                    _ => viewModel.RequestClose -= close,
                    new Size(520, 420),
                    true,
                    true,
                    false,
                    false);
            }
            finally
            {
                viewModel.RequestPickStarted -= pickStarted;
                viewModel.RequestPickFinished -= pickFinished;
                // This completes a pick still pending when the dialog closes, so the guarded run
                // does not wait forever.
                pick?.TrySetResult();
            }
            return;
        }

        await new TinEditorDialog(viewModel).ShowDialog(DialogOwner);
    }

    private Task<short?> ShowContourColorDialogAsync(ContourColorDialogViewModel viewModel) =>
        ShowContourColorDialogInOwnerAsync(viewModel, null);

    private async Task<GenerateSettingPointsDialogResult> ShowGenerateSettingPointsDialogAsync(GenerateSettingPointsDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            // Here the panel, not the view model, raises the close request.
            var panel = new GenerateSettingPointsPanel(viewModel);
            return await ShowControlDialog<GenerateSettingPointsDialogResult>(
                string.Empty,
                panel,
                handler => panel.RequestClose += handler,
                handler => panel.RequestClose -= handler,
                new Size(520, 420),
                true,
                true,
                false,
                false);
        }

        var result = await new GenerateSettingPointsDialog(viewModel).ShowDialog<GenerateSettingPointsDialogResult?>(DialogOwner);
        // A window closed without a result maps to a Cancel result, so callers never get null.
        return result ?? viewModel.CreateResult(GenerateSettingPointsDialogAction.Cancel);
    }

    private async Task<GenerateTinSurfaceDialogResult> ShowGenerateTinSurfaceDialogAsync(GenerateTinSurfaceDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            return await ShowControlDialog<GenerateTinSurfaceDialogResult>(
                string.Empty,
                new GenerateTinSurfaceDialogContent(viewModel),
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                new Size(560, 520),
                true,
                true,
                false,
                false);
        }

        return await new GenerateTinSurfaceDialog(viewModel).ShowDialog<GenerateTinSurfaceDialogResult>(DialogOwner);
    }

    private async Task ShowCommandHelpAsync(CommandHelpIndex helpIndex, string commandName)
    {
        var window = new CommandHelpWindow(new CommandHelpBrowserViewModel(helpIndex, commandName));
        await window.ShowDialog(DialogOwner);
    }
}
