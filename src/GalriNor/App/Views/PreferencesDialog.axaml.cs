/*
 * Code-behind for a preferences window that forwards rail, combo box and button clicks to a
 * PreferencesDialogViewModel. It mirrors the view model's SelectedPage onto the rail buttons as a
 * "selected" style class. The view-model constructor chains to the parameterless one, then sets
 * DataContext and subscribes to PropertyChanged, so the rail follows every page change. Save and
 * Cancel end the window with a true or false result, except on Android, where they raise
 * RequestClose for the host instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;

namespace GalriNor.App.Views;

public partial class PreferencesDialog : Window
{
    public PreferencesDialog()
    {
        InitializeComponent();
        UpdateRailSelection();
    }

    public PreferencesDialog(PreferencesDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Run again now that DataContext is set, so the starting page is highlighted before any
        // change notification arrives.
        UpdateRailSelection();
    }

    /// <summary>
    /// Raised only on Android by Save and Cancel, with true for save and false for cancel, in place
    /// of closing the window.
    /// </summary>
    public event Action<bool>? RequestClose;

    private PreferencesDialogViewModel? ViewModel => DataContext as PreferencesDialogViewModel;

    private void OnSectionButtonClick(object? sender, RoutedEventArgs e)
    {
        // Rail buttons carry their page name in Tag; a non-string Tag, or a tag that TryParsePage
        // rejects, leaves the page unchanged.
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
        if (OperatingSystem.IsAndroid())
        {
            RequestClose?.Invoke(true);
            return;
        }

        // Outside Android the result goes back to whoever awaited ShowDialog on this window.
        Close(true);
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        if (OperatingSystem.IsAndroid())
        {
            RequestClose?.Invoke(false);
            return;
        }

        Close(false);
    }

    private void OnCommandHelpClicked(object? sender, RoutedEventArgs e)
    {
        CommandHelpDialogService.ShowCommandHelp(this, GuiStrings.Preferences_CommandHelp);
    }

    private async void OnPickTempScaleClicked(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        var content = (sender as Button)?.Content?.ToString() ?? string.Empty;
        // The pick mode comes from the button caption: "Render Scale" contains "Render" ignoring
        // case and gives DrawReflist, while any other caption, a null sender or null content gives
        // LineText.
        var mode = content.Contains("Render", StringComparison.OrdinalIgnoreCase)
            ? PreferencesPlotScalePickMode.DrawReflist
            : PreferencesPlotScalePickMode.LineText;

        // The window is hidden while the view model's pick runs, then shown and activated again so
        // it regains focus once the pick completes.
        Hide();
        await ViewModel.PickPlotScaleAsync(mode);
        Show();
        Activate();
    }

    private void OnViewSummaryClicked(object? sender, RoutedEventArgs e)
    {
        ShowMessage("Preferences Summary", ViewModel?.BuildSummaryText() ?? "No preferences are loaded.");
    }

    private void OnResetDefaultsClicked(object? sender, RoutedEventArgs e)
    {
        ViewModel?.ResetToDefaults();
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
        // Adds the class when the page matches SelectedPage and removes it otherwise, so at most
        // one rail button is marked.
        button.Classes.Set("selected", ViewModel?.SelectedPage == page);
    }

    private void ShowMessage(string title, string message)
    {
        var okButton = new Button
        {
            Content = "OK",
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(okButton, 1);

        var grid = new Grid { Margin = new Thickness(16) };
        // The star row lets the scrolling message take all the height left over after the
        // auto-sized OK button row.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Children.Add(new ScrollViewer
        {
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }
        });
        grid.Children.Add(okButton);

        var dialog = new Window
        {
            Title = title,
            Width = 520,
            Height = 280,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = grid
        };
        okButton.Click += (_, _) => dialog.Close();

        // Shown modally over this window but not awaited, so ShowMessage returns at once.
        _ = dialog.ShowDialog(this);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PreferencesDialogViewModel.SelectedPage))
        {
            UpdateRailSelection();
        }
    }
}
