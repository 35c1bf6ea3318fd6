/*
 * Dialog whose Output and Clear buttons ask the view model for a result carrying the chosen
 * action, then finish the dialog. On Android the result goes to RequestClose subscribers. On other
 * platforms it is returned through Close to the ShowDialog caller.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class GenerateSettingPointsDialog : Window
{
    public event Action<GenerateSettingPointsDialogResult?>? RequestClose;

    public GenerateSettingPointsDialog()
    {
        InitializeComponent();
    }

    public GenerateSettingPointsDialog(GenerateSettingPointsDialogViewModel vm)
        : this()
    {
        DataContext = vm;
    }

    private GenerateSettingPointsDialogViewModel? ViewModel => DataContext as GenerateSettingPointsDialogViewModel;

    private void OnClickOutput(object? sender, RoutedEventArgs e)
    {
        // The result is null when DataContext is not the expected view model, and the dialog still
        // completes with that null.
        var result = ViewModel?.CreateResult(GenerateSettingPointsDialogAction.Output);
        CompleteDialog(result);
    }

    private void OnClickClear(object? sender, RoutedEventArgs e)
    {
        var result = ViewModel?.CreateResult(GenerateSettingPointsDialogAction.Clear);
        CompleteDialog(result);
    }

    private void CompleteDialog(GenerateSettingPointsDialogResult? result)
    {
        // On Android the window is not closed here, and the result is only handed to subscribers.
        if (OperatingSystem.IsAndroid())
        {
            RequestClose?.Invoke(result);
            return;
        }

        Close(result);
    }
}
