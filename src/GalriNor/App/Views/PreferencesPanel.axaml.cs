/*
 * Code-behind for an embeddable preferences panel that works like the preferences window but
 * leaves hosting to its container. Save and Cancel raise RequestClose, and the summary goes
 * through a host-supplied ShowMessageAsync. A plot scale pick can run through
 * RunCommandPickWithPanelHiddenAsync so the host hides the panel around it. Rail buttons mirror
 * the view model's SelectedPage as a "selected" style class, refreshed whenever SelectedPage
 * changes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalriNor.App.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalriNor.App.Views;

public partial class PreferencesPanel : UserControl
{
    /// <summary>
    /// True while a plot scale pick is in flight; further pick clicks are ignored until that pick
    /// finishes or throws.
    /// </summary>
    private bool _scaleEditorSyncInProgress;

    public PreferencesPanel()
    {
        InitializeComponent();
        UpdateRailSelection();
    }

    public PreferencesPanel(PreferencesDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Run again now that DataContext is set, so the starting page is highlighted.
        UpdateRailSelection();
    }

    /// <summary>
    /// Fires when the panel should leave its host, with true for save and false for cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// Host-supplied bridge that runs the plot scale pick flow while this panel is hidden.
    /// When null, the pick runs over the shown panel.
    /// </summary>
    public Func<Func<Task>, Task>? RunCommandPickWithPanelHiddenAsync { get; set; }

    /// <summary>Host-supplied message display used by the summary command.</summary>
    public Func<string, string, Task>? ShowMessageAsync { get; set; }

    private PreferencesDialogViewModel? ViewModel => DataContext as PreferencesDialogViewModel;

    private void OnSectionButtonClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || ViewModel is null)
        {
            return;
        }

        if (PreferencesDialogViewModel.TryParsePage(tag, out var page))
        {
            ViewModel.NavigatePage(page);
        }
    }

    private void OnPlottingScaleBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ViewModel?.NotifyPickedStateChanged();
    }

    private void OnTitleBlockFormBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        ViewModel?.NotifyPickedStateChanged();
    }

    private void OnSaveClicked(object? sender, RoutedEventArgs e)
    {
        RequestClose?.Invoke(true);
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        RequestClose?.Invoke(false);
    }

    private void OnCommandHelpClicked(object? sender, RoutedEventArgs e)
    {
    }

    private async void OnPickTempScaleClicked(object? sender, RoutedEventArgs e)
    {
        // Returning on the busy flag keeps a second click from starting an overlapping pick.
        if (ViewModel is null || _scaleEditorSyncInProgress)
        {
            return;
        }

        _scaleEditorSyncInProgress = true;
        try
        {
            var content = (sender as Button)?.Content?.ToString() ?? string.Empty;
            // Same caption rule as the window: a caption containing "Render" in any case selects
            // DrawReflist, and anything else, including empty content, selects LineText.
            var mode = content.Contains("Render", StringComparison.OrdinalIgnoreCase)
                ? PreferencesPlotScalePickMode.DrawReflist
                : PreferencesPlotScalePickMode.LineText;

            if (RunCommandPickWithPanelHiddenAsync is not null)
            {
                // Stays null if the host never runs the callback or the picker returns no result,
                // and then nothing is applied.
                PreferencesPlotScalePickResult? pickResult = null;
                await RunCommandPickWithPanelHiddenAsync(async () =>
                {
                    pickResult = await ViewModel.InvokePlotScalePicker(mode);
                });
                if (pickResult is not null)
                {
                    // The result is captured inside the host callback but applied afterward on the
                    // UI thread, once the host has finished its hidden-panel step.
                    await Dispatcher.UIThread.InvokeAsync(() => ViewModel.ApplyPlotScalePick(pickResult));
                }

                return;
            }

            // With no host bridge, the view model runs the whole pick without the panel hiding
            // itself.
            await ViewModel.PickPlotScaleAsync(mode);
        }
        finally
        {
            // Cleared in finally so an exception from the pick does not leave every later pick
            // click ignored.
            _scaleEditorSyncInProgress = false;
        }
    }

    private void OnViewSummaryClicked(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null || ShowMessageAsync is null)
        {
            return;
        }

        // The returned task is discarded, so the handler does not wait for the host to dismiss the
        // message.
        _ = ShowMessageAsync("Preferences Summary", ViewModel.BuildSummaryText());
    }

    private void UpdateRailSelection()
    {
        if (ViewModel is null)
        {
            return;
        }

        SetRailClass(PlottingScaleButton, PreferencesPage.PlottingScale);
        SetRailClass(TitleBlockFormsButton, PreferencesPage.TitleBlockForms);
        SetRailClass(OutputPrecisionButton, PreferencesPage.OutputPrecision);
        SetRailClass(DefaultFactorsButton, PreferencesPage.DefaultFactors);
        SetRailClass(TableOptionsButton, PreferencesPage.TableOptions);
    }

    private void SetRailClass(Button button, PreferencesPage page)
    {
        // Adds or removes the class on each button, so at most one rail entry shows as selected.
        button.Classes.Set("selected", ViewModel?.SelectedPage == page);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PreferencesDialogViewModel.SelectedPage))
        {
            UpdateRailSelection();
        }
    }
}
