/*
 * Picks how each settings, sketch, observation and license dialog is shown: on a mobile
 * environment or when a keypad should be shown, the dialog's content is hosted through
 * ShowControlDialog or ShowControlDialogWhenVisible, and otherwise as a modal window over
 * DialogOwner. Both paths share one view model and return its result typed the same way. The
 * hosted path hands a close delegate to a subscribe callback that wires it to the view model's or
 * panel's RequestClose event, and an unsubscribe callback detaches it. The two license dialogs log
 * construction and total setup times and can open each other.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CloudSync2;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;
using GalriNor.App.Models.Survey;
namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private async Task<AppSettings?> EditAppSettingsAsync(AppSettings settings)
    {
        // Settings, sideshot and license dialogs branch on IsMobileEnvironment, while the sketch,
        // certification and solar dialogs branch on ShouldShowKeypad.
        if (IsMobileEnvironment())
        {
            var vm = new SettingsDialogViewModel(settings);
            var panel = new AppSettingsView { DataContext = vm };
            // Here RequestClose is on the panel, not on the view model as in the other dialogs, so
            // the close delegate is attached to the panel's event.
            return await ShowControlDialog<AppSettings?>(StringTable.Fr(), panel,
                close => panel.RequestClose += close,
                close => panel.RequestClose -= close,
                new Size(1180, 620), true, true, false, false);
        }
        // Desktop path: a fresh view model wraps the same settings, and the window's AppSettings?
        // result is returned unchanged.
        return await new SettingsDialog { DataContext = new SettingsDialogViewModel(settings) }.ShowDialog<AppSettings?>(DialogOwner);
    }

    private async Task<SideshotEncoderDialogResult?> ShowSideshotEncoderDialogAsync(SideshotEncoderDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            var panel = new SideshotEncoderPanel(viewModel);
            return await ShowControlDialog<SideshotEncoderDialogResult?>(StringTable.axs(), panel,
                close => viewModel.RequestClose += close,
                close => viewModel.RequestClose -= close,
                new Size(520, 380), true, true, false, false);
        }
        return await new SideshotEncoderDialog(viewModel).ShowDialog<SideshotEncoderDialogResult?>(DialogOwner);
    }

    private async Task<SimpleSketchDialogResult?> ShowSimpleSketchDialog(SimpleSketchDialogViewModel viewModel)
    {
        if (ShouldShowKeypad())
        {
            // The hosted sketch content does not run exports itself; it calls back into this host
            // through PickSurveyDateAsync and RunInlineActionAsync.
            var panel = new SimpleSketchDialogContent
            {
                DataContext = viewModel,
                PickSurveyDateAsync = value => ShowSurveyDatePickerDialogAsync(value, StringTable.vg()),
                RunInlineActionAsync = async action =>
                {
                    switch (action)
                    {
                        // A DXF export also writes the DXF world file; the two are awaited in
                        // order, so the second starts only after the first completes.
                        case SimpleSketchDialogAction.ExportDxf:
                            await SimpleSketchDialogHost.ExportDxfAsync(viewModel);
                            await SimpleSketchDialogHost.ExportDxfWldAsync(viewModel);
                            break;
                        case SimpleSketchDialogAction.ExportSvg:
                            await SimpleSketchDialogHost.ExportSvgAsync(viewModel);
                            break;
                        case SimpleSketchDialogAction.ExportKmz:
                            await SimpleSketchDialogHost.ExportKmzAsync(viewModel);
                            break;
                        default:
                            // Actions other than the three exports go straight to the view model.
                            viewModel.ExecuteAction(action);
                            break;
                    }
                }
            };
            return await ShowControlDialog<SimpleSketchDialogResult?>(StringTable.vg(), panel,
                close => viewModel.RequestClose += close,
                close => viewModel.RequestClose -= close,
                new Size(903, 700), true, true, false, false);
        }
        return await new SimpleSketchDialog(viewModel).ShowDialog<SimpleSketchDialogResult?>(DialogOwner);
    }

    private async Task<bool> ShowSketchPlanCertificationDialog(SketchPlanCertificationDialogViewModel viewModel)
    {
        if (ShouldShowKeypad())
        {
            var panel = new SketchPlanCertificationSettingsPanel(viewModel);
            // Uses ShowControlDialogWhenVisible instead of ShowControlDialog; the solar
            // observation dialog does the same.
            return await ShowControlDialogWhenVisible<bool>(StringTable.BdQ(), panel,
                close => viewModel.RequestClose += close,
                close => viewModel.RequestClose -= close,
                new Size(760, 470), true, true, false, false);
        }
        return await new SketchPlanCertificationSettingsDialog(viewModel).ShowDialog<bool>(DialogOwner);
    }

    private async Task<bool> ShowSolarObservationDialog(SolarObservationDialogViewModel viewModel)
    {
        if (ShouldShowKeypad())
        {
            var panel = new SolarObservationPanel(viewModel);
            return await ShowControlDialogWhenVisible<bool>(StringTable.BSa(), panel,
                close => viewModel.RequestClose += close,
                close => viewModel.RequestClose -= close,
                new Size(856, 620), true, true, false, false);
        }
        return await new SolarObservationDialog(viewModel).ShowDialog<bool>(DialogOwner);
    }

    private async Task ShowStandaloneLicenseDialog(StandaloneLicenseDialogViewModel viewModel)
    {
        // Started before the branch so the second log entry covers all setup up to the moment the
        // dialog is shown.
        var total = Stopwatch.StartNew();
        if (IsMobileEnvironment())
        {
            // Measures only the panel's construction, separately from the total.
            var constructionTimer = Stopwatch.StartNew();
            var panel = new StandaloneLicenseView { DataContext = viewModel };
            constructionTimer.Stop();
            AppLogger.WriteLog($"{StringTable.dpK()}{constructionTimer.ElapsedMilliseconds}{StringTable.aqp()}");
            // The handlers are kept in locals so that the unsubscribe callback removes the same
            // delegate instances the subscribe callback added; fresh lambdas in the -= lines would
            // match nothing and leave the handlers attached.
            Action? closeHandler = null;
            Action<string>? copyHandler = null;
            Action? showStatusHandler = null;
            AppLogger.WriteLog($"{StringTable.dpk()}{total.ElapsedMilliseconds}{StringTable.aqp()}");
            // The result is discarded, so the close handler just passes null.
            await ShowControlDialog<object?>(StringTable.BsQ(), panel,
                close =>
                {
                    closeHandler = () => close(null);
                    // The clipboard task is started and not awaited, so the view model's event
                    // returns at once.
                    copyHandler = text => _ = CopyTextToClipboardAsync(text);
                    // Opens the status dialog with a new view model without awaiting it; the
                    // status dialog can in turn open this license form, so each request nests
                    // another dialog.
                    showStatusHandler = () => _ = ShowStandaloneLicenseStatusDialog(new StandaloneLicenseStatusDialogViewModel());
                    viewModel.RequestClose += closeHandler;
                    viewModel.RequestCopy += copyHandler;
                    viewModel.RequestShowStatus += showStatusHandler;
                },
                close =>
                {
                    viewModel.RequestClose -= closeHandler;
                    viewModel.RequestCopy -= copyHandler;
                    viewModel.RequestShowStatus -= showStatusHandler;
                },
                new Size(997, 760), true, true, false);
            // Returns after the hosted dialog finishes, so the window path below runs only off
            // mobile.
            return;
        }
        // On the window path the timer covers constructing the dialog window rather than a panel.
        var windowTimer = Stopwatch.StartNew();
        var dialog = new StandaloneLicenseDialog(viewModel);
        windowTimer.Stop();
        AppLogger.WriteLog($"{StringTable.dpK()}{windowTimer.ElapsedMilliseconds}{StringTable.aqp()}");
        AppLogger.WriteLog($"{StringTable.dpk()}{total.ElapsedMilliseconds}{StringTable.aqp()}");
        // Both log entries are written before the modal window is shown, so neither includes the
        // time the user spends in it.
        await dialog.ShowDialog(DialogOwner);
    }

    /// <summary>
    /// Mirrors the license dialog: same timing logs under the dpL and dpl prefixes and same handler
    /// bookkeeping, but the third event opens the license form instead of the status view.
    /// </summary>
    private async Task ShowStandaloneLicenseStatusDialog(StandaloneLicenseStatusDialogViewModel viewModel)
    {
        var total = Stopwatch.StartNew();
        if (IsMobileEnvironment())
        {
            var constructionTimer = Stopwatch.StartNew();
            var panel = new StandaloneLicenseStatusView { DataContext = viewModel };
            constructionTimer.Stop();
            AppLogger.WriteLog($"{StringTable.dpL()}{constructionTimer.ElapsedMilliseconds}{StringTable.aqp()}");
            Action? closeHandler = null;
            Action<string>? copyHandler = null;
            Action? openLicenseFormHandler = null;
            AppLogger.WriteLog($"{StringTable.dpl()}{total.ElapsedMilliseconds}{StringTable.aqp()}");
            await ShowControlDialog<object?>(StringTable.ayW(), panel,
                close =>
                {
                    closeHandler = () => close(null);
                    copyHandler = text => _ = CopyTextToClipboardAsync(text);
                    // Starts a fresh license dialog without awaiting it; the status dialog stays
                    // open until its own RequestClose fires.
                    openLicenseFormHandler = () => _ = ShowStandaloneLicenseDialog(new StandaloneLicenseDialogViewModel());
                    viewModel.RequestClose += closeHandler;
                    viewModel.RequestCopy += copyHandler;
                    viewModel.RequestOpenLicenseForm += openLicenseFormHandler;
                },
                close =>
                {
                    viewModel.RequestClose -= closeHandler;
                    viewModel.RequestCopy -= copyHandler;
                    viewModel.RequestOpenLicenseForm -= openLicenseFormHandler;
                },
                null, false, false, false);
            return;
        }
        var windowTimer = Stopwatch.StartNew();
        var dialog = new StandaloneLicenseStatusDialog(viewModel);
        windowTimer.Stop();
        AppLogger.WriteLog($"{StringTable.dpL()}{windowTimer.ElapsedMilliseconds}{StringTable.aqp()}");
        AppLogger.WriteLog($"{StringTable.dpl()}{total.ElapsedMilliseconds}{StringTable.aqp()}");
        await dialog.ShowDialog(DialogOwner);
    }

}
