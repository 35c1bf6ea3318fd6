/*
 * Opens MainView's dialogs, choosing per dialog between an embedded control dialog and a desktop
 * modal window owned by DialogOwner. Most methods use IsMobileEnvironment to choose, while the
 * preferences and sync-folder dialogs use ShouldShowKeypad. On the panel path, subscribe and
 * unsubscribe lambdas hand a close handler to ShowControlDialog or ShowControlDialogWhenVisible,
 * and the awaited value is returned. The report-completion and RINEX methods adapt a parameterless
 * close event by keeping that handler in a local variable.
 */
using System;
using System.Threading.Tasks;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using Workflows;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// On the panel path the view model's RequestClose event is wired to the helper's handler, so
    /// the view model decides when the panel closes.
    /// </summary>
    private async Task<PolylineByDirectionStartMethod?> ShowPolyDirStartMethodDialogAsync(PolyDirStartMethodDialogViewModel vm)
    {
        if (IsMobileEnvironment())
        {
            return await ShowControlDialog<PolylineByDirectionStartMethod?>(
                StringTable.PointGeneratorTitle(),
                new PolyDirStartMethodDialogContent(vm),
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                new Size(320, 220), true, true, false, false);
        }

        var dialog = new PolyDirStartMethodDialog(vm);
        return await dialog.ShowDialog<PolylineByDirectionStartMethod?>(DialogOwner);
    }

    private async Task<bool> ShowPreferencesDialog(PreferencesDialogViewModel vm)
    {
        if (ShouldShowKeypad())
        {
            var preferencesPanel = new PreferencesPanel(vm);
            // Both callbacks are set before the panel is shown, so the panel can run a pick
            // command with itself hidden through RunGuardedAsync and can report messages through
            // MainView.
            preferencesPanel.RunCommandPickWithPanelHiddenAsync = RunGuardedAsync;
            preferencesPanel.ShowMessageAsync = ShowMessageAsync;

            return await ShowControlDialogWhenVisible<bool>(
                StringTable.Preferences(),
                preferencesPanel,
                handler => preferencesPanel.RequestClose += handler,
                handler => preferencesPanel.RequestClose -= handler,
                new Size(660, 500), true, true, false, false);
        }

        var dialog = new PreferencesDialog(vm);
        return await dialog.ShowDialog<bool>(DialogOwner);
    }

    private async Task<ProjectNotInSyncFolderDialogResult> ShowProjectNotInSyncFolderDialog(ProjectNotInSyncFolderViewModel vm)
    {
        if (ShouldShowKeypad())
        {
            // The panel content takes the view model as DataContext, but the close event comes
            // from the content control, not the view model.
            var content = new ProjectNotInSyncFolderDialogContent { DataContext = vm };

            return await ShowControlDialogWhenVisible<ProjectNotInSyncFolderDialogResult>(
                StringTable.ProjectNotInSyncFolderTitle(),
                content,
                handler => content.RequestClose += handler,
                handler => content.RequestClose -= handler,
                new Size(560, 360), true, true, false, false);
        }

        var dialog = new ProjectNotInSyncFolderDialog
        {
            DataContext = vm
        };

        // The window is asked for a nullable result because closing it without one yields null;
        // GetValueOrDefault then returns the type's default value instead.
        var result = await dialog.ShowDialog<ProjectNotInSyncFolderDialogResult?>(DialogOwner);
        return result.GetValueOrDefault();
    }

    private async Task<QuickSelectDialogResult> ShowQuickSelectDialogAsync(QuickSelectDialogViewModel vm)
    {
        if (IsMobileEnvironment())
        {
            return await ShowControlDialogWhenVisible<QuickSelectDialogResult>(
                StringTable.QuickSelectTitle(),
                new QuickSelectContent { DataContext = vm },
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                new Size(570, 520), true, true, false, false);
        }

        var dialog = new QuickSelectDialog(vm);
        return await dialog.ShowDialog<QuickSelectDialogResult>(DialogOwner);
    }

    private async Task<RaindropDialogResult> ShowRaindropDialogAsync(RaindropDialogViewModel vm)
    {
        if (IsMobileEnvironment())
        {
            // Unlike the other panels, this one is built by BuildPropertyPanel and is given no
            // size (null).
            return await ShowControlDialog<RaindropDialogResult>(
                StringTable.RaindropTitle(),
                BuildPropertyPanel(StringTable.RaindropTitle(), vm),
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                null, false, false, false, false);
        }

        var dialog = new RaindropDialog(vm);
        return await dialog.ShowDialog<RaindropDialogResult>(DialogOwner);
    }

    /// <summary>
    /// The folder action of the report completion panel: the report's folder is shown with the
    /// file selected, and the explorer's message is passed on for both outcomes.
    /// </summary>
    private async Task<GalriNor.App.Services.UI.ReportCompletionActionResult> ShowReportCompletionAsync(string filePath)
    {
        // Both outcomes keep the explorer's message; only Succeeded decides whether a success or a
        // failure result is created.
        var result = await OpenFileInExplorerAsync(filePath);
        return result.Succeeded
            ? GalriNor.App.Services.UI.ReportCompletionActionResult.CreateSuccess(result.Message)
            : GalriNor.App.Services.UI.ReportCompletionActionResult.CreateFailure(result.Message);
    }

    private async Task ShowReportCompletionDialogAsync(ReportCompletionRequest request)
    {
        if (IsMobileEnvironment())
        {
            // The launcher gets the file opener, the message handler and
            // ShowReportCompletionAsync, which it can use as the panel's folder action.
            var launcher = new AndroidReportCompletionLauncher(
                FileOpenerService.Current,
                HandleMessageAsync,
                ShowReportCompletionAsync);

            var vm = new ReportCompletionDialogViewModel(request, launcher);
            var panel = new ReportCompletionPanel(vm);
            // The helper supplies an Action<object?>, but RequestClose takes no arguments, so the
            // handler is kept here and invoked with null. It is cleared on unsubscribe, so a later
            // RequestClose does nothing.
            Action<object?>? closeHandler = null;

            void OnRequestClose()
            {
                closeHandler?.Invoke(null);
            }

            await ShowControlDialog<object?>(
                request.ReportName,
                panel,
                handler =>
                {
                    closeHandler = handler;
                    vm.RequestClose += OnRequestClose;
                },
                handler =>
                {
                    vm.RequestClose -= OnRequestClose;
                    closeHandler = null;
                },
                new Size(640, 260), true, true, false, false);
            // Returning here keeps the mobile path from also reaching the desktop launcher.
            return;
        }

        // On desktop the report completion request is handed to reportCompletionDialogLauncher instead of being
        // shown in a local dialog.
        await reportCompletionDialogLauncher.ShowAsync(DialogOwner, request);
    }


    /// <summary>
    /// No mobile branch exists here, so this dialog is always a modal window.
    /// </summary>
    private async Task<RescaleDiagramDialogResult?> ShowRescaleDiagramDialog(RescaleDiagramDialogViewModel vm)
    {
        var dialog = new RescaleDiagramDialog(vm);
        return await dialog.ShowDialog<RescaleDiagramDialogResult?>(DialogOwner);
    }


    private async Task ShowRinexConverterDialogAsync(RinexConverterViewModel vm)
    {
        // The same control serves as panel content on mobile and as window content on desktop. It
        // is created once, before the branch.
        var dialog = new RinexConverterDialog(vm);

        if (IsMobileEnvironment())
        {
            // Same adapter as for report completion: the parameterless RequestClosePanel event is
            // turned into a call of the stored handler with null.
            Action<object?>? closePanelHandler = null;

            void OnClosePanelRequested()
            {
                closePanelHandler?.Invoke(null);
            }

            await ShowControlDialog<object?>(
                StringTable.RinexConverterTitle(),
                dialog,
                handler =>
                {
                    closePanelHandler = handler;
                    dialog.RequestClosePanel += OnClosePanelRequested;
                },
                handler =>
                {
                    dialog.RequestClosePanel -= OnClosePanelRequested;
                    closePanelHandler = null;
                },
                new Size(1000, 520), true, true, false);
            return;
        }

        // Declared before the local function so that OnRequestClosePanel can capture the variable
        // before the window is assigned.
        Window? window = null;

        void OnRequestClosePanel()
        {
            // Any exception from Close is swallowed, so raising RequestClosePanel never throws
            // back into the converter control.
            try
            {
                window?.Close();
            }
            catch
            {
            }
        }

        // The window is built by hand around the converter control rather than through a dedicated
        // dialog class. Its minimum size of 760 by 560 stops it from shrinking below that.
        window = new Window
        {
            Title = StringTable.RinexConverterTitle(),
            Width = 820,
            Height = 640,
            MinWidth = 760,
            MinHeight = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = dialog
        };

        // Subscribed before ShowDialog, so a close request raised while the window is open reaches
        // it.
        dialog.RequestClosePanel += OnRequestClosePanel;

        try
        {
            await window.ShowDialog(DialogOwner);
        }
        finally
        {
            // Unsubscribing in finally detaches the control from this window even if ShowDialog
            // throws.
            dialog.RequestClosePanel -= OnRequestClosePanel;
        }
    }

}
