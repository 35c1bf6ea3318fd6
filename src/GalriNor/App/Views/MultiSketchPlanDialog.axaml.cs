/*
 * Hosts a dialog that gathers multi-sketch-plan settings into its view model, then reports the
 * built result or null through both the RequestClose event and the window's own close result. The
 * folder, date and message steps each await a replaceable hook first and fall back to built-in
 * dialogs only when the hook yields nothing and the window is still visible. By default the hooks
 * return null or do nothing, so the built-in dialogs are what run unless a caller assigns
 * replacements. Submission succeeds only when the view model's TryBuildResult passes; otherwise
 * its validation message is shown and the dialog stays open.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MultiSketchPlanDialog : Window
{
    /// <summary>
    /// Backing delegate for the explicit RequestClose event; CloseWithResult invokes it before any
    /// window close, so listeners still hear about a result when the window is not visible.
    /// </summary>
    private System.Action<GalriNor.App.Models.Survey.MultiSketchPlanDialogResult?>? RequestCloseHandlers;

    public event System.Action<GalriNor.App.Models.Survey.MultiSketchPlanDialogResult?>? RequestClose
    {
        add => RequestCloseHandlers = (System.Action<GalriNor.App.Models.Survey.MultiSketchPlanDialogResult?>?)System.Delegate.Combine(RequestCloseHandlers, value);
        remove => RequestCloseHandlers = (System.Action<GalriNor.App.Models.Survey.MultiSketchPlanDialogResult?>?)System.Delegate.Remove(RequestCloseHandlers, value);
    }

    /// <summary>
    /// Replaceable hook; a null or blank answer makes OnOpened fall back to the built-in folder
    /// picker.
    /// </summary>
    public System.Func<Task<string?>> PickFolderAsync { get; set; } = () => Task.FromResult<string?>(null);

    /// <summary>
    /// Receives the current DatePrepared text; a blank answer makes OnPickDateClick open
    /// SurveyDatePickerDialog instead.
    /// </summary>
    public System.Func<string, Task<string?>> PickSurveyDateAsync { get; set; } = _ => Task.FromResult<string?>(null);

    /// <summary>
    /// Awaited before the built-in message box, so a caller-supplied hook and the built-in box can
    /// both appear.
    /// </summary>
    public System.Func<string, string, Task> ShowInfoAsync { get; set; } = (_, _) => Task.CompletedTask;

    private MultiSketchPlanDialogViewModel? ViewModel => DataContext as MultiSketchPlanDialogViewModel;

    public MultiSketchPlanDialog()
    {
        InitializeComponent();
        Opened += OnWindowOpened;
    }

    public MultiSketchPlanDialog(MultiSketchPlanDialogViewModel vm) : this()
    {
        DataContext = vm;
    }

    private async void OnOpened(object? sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            string? folder = await PickFolderAsync();
            if (!string.IsNullOrWhiteSpace(folder))
            {
                ViewModel.SketchPlanLocation = folder;
            }
            else
            {
                if (IsVisible)
                {
                    // Fallback picker opened at 920 by 600, starting from the current
                    // SketchPlanLocation; a blank answer leaves that location unchanged.
                    string? customFolder = await CustomPickerPanelHost.PickFolderByTitleAsync(this, global::Localization.StringTable.dqC(), ViewModel.SketchPlanLocation, global::Localization.StringTable.DSS(), global::Localization.StringTable.dqc(), 920, 600);
                    if (!string.IsNullOrWhiteSpace(customFolder))
                    {
                        ViewModel.SketchPlanLocation = customFolder;
                    }
                }
            }
        }
    }

    private async void OnPickDateClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            // The hook runs first; the modal fallback only opens if it returns blank and the
            // window is still shown.
            string? selectedDate = await PickSurveyDateAsync(ViewModel.DatePrepared);
            if (string.IsNullOrWhiteSpace(selectedDate) && IsVisible)
            {
                selectedDate = await new SurveyDatePickerDialog(ViewModel.DatePrepared).ShowDialog<string?>(this);
            }

            if (!string.IsNullOrWhiteSpace(selectedDate))
            {
                // The trimmed text is kept even when it cannot be parsed, so DatePrepared and
                // SelectedDate can disagree.
                ViewModel.DatePrepared = selectedDate.Trim();
                if (SurveyDatePickerDialog.TryParseDate(selectedDate, out System.DateTime parsedDate))
                {
                    // Drops the time of day and clears the Kind, because the DateTimeOffset
                    // constructor rejects a Local or Utc DateTime whose offset does not match;
                    // Unspecified accepts the current local offset.
                    System.DateTime date = System.DateTime.SpecifyKind(parsedDate.Date, System.DateTimeKind.Unspecified);
                    ViewModel.SelectedDate = new System.DateTimeOffset(date, System.DateTimeOffset.Now.Offset);
                }
            }
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CloseWithResult(null);
    }

    private async void OnSubmitClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
        {
            CloseWithResult(null);
            return;
        }

        // On success the built result closes the dialog; on failure validationError holds the text
        // shown below.
        if (ViewModel.TryBuildResult(out GalriNor.App.Models.Survey.MultiSketchPlanDialogResult? result, out string? validationError))
        {
            CloseWithResult(result);
            return;
        }

        await ShowInfoAsync(global::Localization.StringTable.dMr(), validationError!);
        if (IsVisible)
        {
            await ShowMessageAsync(global::Localization.StringTable.dMr(), validationError!);
        }
    }

    /// <summary>
    /// Builds a fixed 360 by 150 message box: the message fills a star-sized first row and the OK
    /// button sits in the auto-sized second row.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        Window infoDialog = new Window
        {
            Title = title,
            Width = 360,
            Height = 150,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background
        };

        Grid grid = new Grid
        {
            Margin = new Thickness(16)
        };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        Button okButton = new Button
        {
            Content = global::Localization.StringTable.aB(),
            Width = 90,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };

        grid.Children.Add(okButton);
        infoDialog.Content = grid;

        // Children[1] is the button because the message TextBlock was added first; it is moved to
        // row 1 and wired to close the box.
        if (infoDialog.Content is Grid contentGrid && contentGrid.Children[1] is Avalonia.Controls.Button btn)
        {
            Grid.SetRow(btn, 1);
            btn.Click += delegate
            {
                infoDialog.Close();
            };
        }

        await infoDialog.ShowDialog(this);
    }

    private void CloseWithResult(GalriNor.App.Models.Survey.MultiSketchPlanDialogResult? result)
    {
        // Listeners hear the result before the window closes; Close(result) then passes the same
        // value to any ShowDialog caller.
        RequestCloseHandlers?.Invoke(result);
        if (IsVisible)
        {
            Close(result);
        }
    }

    private void OnWindowOpened(object? sender, System.EventArgs e)
    {
        // Posting defers focusing until the dispatcher has finished handling the Opened event.
        Avalonia.Threading.Dispatcher.UIThread.Post(FocusWindow);
    }

    private void FocusWindow()
    {
        Focus();
    }
}
