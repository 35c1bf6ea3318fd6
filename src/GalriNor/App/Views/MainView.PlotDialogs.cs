/*
 * Shows the dialogs for pasting a surface, permissions, plan certification and plotting. Each call
 * picks one of two forms: a panel hosted by ShowControlDialog or ShowControlDialogWhenVisible, or
 * a separate modal window owned by DialogOwner. Each path hooks the content's close event to
 * whatever ends the dialog, and unhooks it once the dialog finishes. Plotting is the involved
 * path. The plot dialog can close so the user picks a plot window on the drawing, then reopens
 * with the same view model. While its desktop window is open, its content is kept in
 * savePickerHost.
 */
using Alignment;
using Avalonia;
using Avalonia.Controls;
using CadImport;
using PlatformLaunchers;
using SkiaSharp;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.Services.Plotting;
using GalriNor.App.ViewModels;
using Workflows;

namespace GalriNor.App.Views;
public partial class MainView : UserControl
{
    /// <summary>
    /// The open desktop plot window's content: a modal window keeps the main window from taking
    /// input, so the save picker its OK asks for is hosted there.
    /// </summary>
    private Control? savePickerHost;

    private async Task<PasteSurfaceDialogResult?> ShowPasteSurfaceDialog(PasteSurfaceDialogViewModel dialogViewModel)
    {
        // On mobile the dialog is a hosted panel that the view model's RequestClose ends;
        // elsewhere the dialog type's own window is shown modally and its result returned.
        if (IsMobileEnvironment())
        {
            return await ShowControlDialog<PasteSurfaceDialogResult?>(
                T("other.根据粘贴数据创建地表模型.other.C", "创建地表模型"),
                new PasteSurfaceDialogContent(dialogViewModel),
                setCallback => dialogViewModel.RequestClose += setCallback,
                setCallback => dialogViewModel.RequestClose -= setCallback,
                new Size(438, 224),
                true,
                true,
                false,
                false);
        }

        return await new PasteSurfaceDialog(dialogViewModel).ShowDialog<PasteSurfaceDialogResult?>(DialogOwner);
    }

    private async Task ShowPermissionsDialogAsync()
    {
        var panelViewModel = new PermissionsDialogViewModel(null);
        PermissionsDialogContent panelContent = new() { DataContext = panelViewModel };
        // The handler is stored so the unsubscribe callback removes the exact delegate that was
        // added; RequestClose carries no value, so the wrapper always reports true.
        Action? closeHandler = null;

        // The hosted dialog's result is discarded; awaiting only waits until the panel closes.
        await ShowControlDialog<bool>(
            T("other.活跃硬件.other.b", "授权码"),
            panelContent,
            setCallback =>
            {
                closeHandler = () => setCallback(true);
                panelContent.RequestClose += closeHandler;
            },
            setCallback =>
            {
                // This is null only if the subscribe callback never ran.
                if (closeHandler is not null)
                {
                    panelContent.RequestClose -= closeHandler;
                }
            },
            new Size(640, 520),
            true,
            true,
            false);
    }

    private async Task<PlanCertificationDialogResult?> ShowPlanCertificationDialog(PlanCertificationDialogViewModel dialogViewModel)
    {
        // Unlike the other dialogs here, the branch is chosen by ShouldShowKeypad rather than
        // IsMobileEnvironment.
        if (ShouldShowKeypad())
        {
            return await ShowControlDialog<PlanCertificationDialogResult?>(
                T("other.方案认证码.other.d", "方案认证码"),
                new PlanCertificationPanel(dialogViewModel),
                setCallback => dialogViewModel.RequestClose += setCallback,
                setCallback => dialogViewModel.RequestClose -= setCallback,
                new Size(360, 405),
                true,
                true,
                false,
                false);
        }

        return await new PlanCertificationDialog(dialogViewModel).ShowDialog<PlanCertificationDialogResult?>(DialogOwner);
    }

    private async Task ShowPlotDialogAsync(CadDrawing drawing, string value)
    {
        // One view model lives for the whole loop, so what the user set in the dialog survives
        // each reopening after a window pick.
        PlotDialogViewModel dialogViewModel = new(
            drawing,
            value,
            PickSettingsFileAsync,
            ShowMessageAsync,
            ShowPlotStyleWizardAsync,
            ShowPlotStyleEditorAsync,
            ShowPlotStyleManagerAsync,
            ShowPlotPageSetupDialog,
            settings => ShowPlotPreviewAsync(drawing, settings),
            tableName => ViewModel?.SetPlotStyleTable(tableName),
            null,
            ReadThirdTextAsync,
            T("plot.dialog.text", string.Empty),
            null,
            null,
            GetCanvasSize,
            ViewModel?.GetPreviousPlotSettings(),
            settings => ViewModel?.SavePreviousPlotSettings(settings),
            ShowReportCompletionDialogAsync);

        // Each pass shows the dialog once; the loop ends only when the dialog closes with no
        // pending window pick, or when it throws.
        while (true)
        {
            // A fresh PlotDialog is built on each pass but bound to the same view model.
            PlotDialog plotDialog = new()
            {
                DataContext = dialogViewModel
            };

            if (IsMobileEnvironment())
            {
                await ShowControlDialog<bool?>(
                    T("plot.CAD_打印", "CAD 打印"),
                    plotDialog,
                    setCallback => dialogViewModel.RequestClose += setCallback,
                    setCallback => dialogViewModel.RequestClose -= setCallback,
                    new Size(930, 640),
                    true,
                    true,
                    false);
            }
            else
            {
                Window standaloneDialog = CreateDialogWindow(T("plot.CAD_打印", "CAD 打印"), plotDialog, 930, 640, false);
                // A named local function lets the finally remove the exact delegate; the result
                // closes the window, but the awaited value is ignored.
                void OnRequestClose(bool? result)
                {
                    standaloneDialog.Close(result);
                }

                dialogViewModel.RequestClose += OnRequestClose;
                // This is set only while the modal window is open; the finally clears it and
                // removes the handler even if showing the dialog throws.
                savePickerHost = plotDialog;
                try
                {
                    await standaloneDialog.ShowDialog<bool?>(DialogOwner);
                }
                finally
                {
                    savePickerHost = null;
                    dialogViewModel.RequestClose -= OnRequestClose;
                }
            }

            // With no window pick pending, the user is done with the dialog and the method
            // returns.
            if (!dialogViewModel.TakeWindowPickPending())
            {
                return;
            }

            // A window pick needs the command manager, so without a view model the method throws
            // instead of reopening the dialog.
            CadInputController commandManager = ViewModel?.CommandManager
                ?? throw new InvalidOperationException(T("plot.弹窗意外失去视图模型实例.exception.ci", "弹窗意外失去视图模型实例。"));
            PlotWindowSelectionTool selectionTool = new(
                commandManager,
                () => ViewModel?.MarkHostDirty(),
                ScheduleCommandBoxFocus,
                settings => ViewModel?.ApplyOsnapSettings(settings),
                settings => ViewModel?.ApplyOsnapSettings(settings));
            // The selection tool gets the settings currently in the dialog. Its rectangle, which
            // may be null, becomes the view model's plot window before the loop reopens the
            // dialog.
            SKRect? selectionRectangle = await selectionTool.RenderPreviewBoundsAsync(dialogViewModel.BuildPlotSettings(), default);
            dialogViewModel.SetPlotWindow(selectionRectangle);
        }
    }

    private async Task<IReadOnlyList<double>?> ShowPlotLineweightEditorAsync(IReadOnlyList<double> sourceLineweights)
    {
        PlotLineweightEditor dialogContent = new() { DataContext = new PlotLineweightEditorViewModel(sourceLineweights) };

        // Mobile uses ShowControlDialogWhenVisible and passes the panel's RequestClosePanel result
        // straight back.
        if (IsMobileEnvironment())
        {
            return await ShowControlDialogWhenVisible<IReadOnlyList<double>?>(
                T("plot.线宽设置.other.b", "线宽设置"),
                dialogContent,
                setCallback => dialogContent.RequestClosePanel += setCallback,
                setCallback => dialogContent.RequestClosePanel -= setCallback,
                new Size(360, 430),
                true,
                true,
                false,
                false);
        }

        Window standaloneDialog = CreateDialogWindow(T("plot.线宽设置.other.b", "线宽设置"), dialogContent, 360, 430, false);
        // The panel's result becomes the window's result; if the window is closed some other way,
        // ShowDialog yields null.
        void OnRequestClosePanel(IReadOnlyList<double>? result)
        {
            standaloneDialog.Close(result);
        }

        dialogContent.RequestClosePanel += OnRequestClosePanel;
        try
        {
            return await standaloneDialog.ShowDialog<IReadOnlyList<double>?>(DialogOwner);
        }
        finally
        {
            dialogContent.RequestClosePanel -= OnRequestClosePanel;
        }
    }

    private async Task ShowPlotPreviewAsync(CadDrawing drawing, PlotSettings plotSettings)
    {
        // This stays null on mobile, where the method returns before any window is made.
        Window? standalonePreviewWindow = null;

        if (IsMobileEnvironment())
        {
            PlotPreviewDialog previewDialog = new()
            {
                DataContext = new PlotPreviewDialogViewModel(drawing, plotSettings)
            };
            Action? closeHandler = null;

            // The preview returns no value; its parameterless close is wrapped as
            // setCallback(null) and stored so it can be unsubscribed.
            await ShowControlDialogWhenVisible<object?>(
                T("plot.打印预览.exception.da", "打印预览"),
                previewDialog,
                setCallback =>
                {
                    closeHandler = () => setCallback(null);
                    previewDialog.RequestClose += closeHandler;
                },
                setCallback =>
                {
                    if (closeHandler is not null)
                    {
                        previewDialog.RequestClose -= closeHandler;
                    }
                },
                new Size(620, 620),
                true,
                true,
                false,
                false);
            return;
        }

        PlotPreviewDialog dialogOwner = new()
        {
            DataContext = new PlotPreviewDialogViewModel(drawing, plotSettings)
        };

        // Unlike the other desktop dialogs in this file, this window is created with true as its
        // last argument.
        standalonePreviewWindow = CreateDialogWindow(T("plot.打印预览.exception.da", "打印预览"), dialogOwner, 620, 620, true);
        void OnRequestClose()
        {
            standalonePreviewWindow.Close();
        }

        // The preview asks to close through RequestClose; the finally removes the handler so the
        // content keeps no reference to this window afterwards.
        dialogOwner.RequestClose += OnRequestClose;
        try
        {
            await standalonePreviewWindow.ShowDialog(DialogOwner);
        }
        finally
        {
            dialogOwner.RequestClose -= OnRequestClose;
        }
    }

    /// <summary>
    /// Text for a plot dialog key. No catalog holds these keys, so the text given beside the key
    /// is the answer.
    /// </summary>
    private static string T(string key, string fallback) => fallback;
}
