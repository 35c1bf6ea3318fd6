/*
 * Offers three choices, Cancel, AddFiles and DoMigration. Each is turned into a result by the view
 * model's CreateResult. When RequestClose has a subscriber, that subscriber receives the result
 * and is left to close the window. With no subscriber, the window closes and returns the result
 * from the dialog call.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MigrateToSeltaNoDialog : Window
{
    public event Action<MigrateToSeltaNoDialogResult>? RequestClose;

    public MigrateToSeltaNoDialog()
    {
        InitializeComponent();
    }

    public MigrateToSeltaNoDialog(MigrateToSeltaNoDialogViewModel vm) : this()
    {
        DataContext = vm;
    }

    /// <summary>
    /// This is null if the DataContext was never set to this view model type, and the buttons then
    /// close with a null result.
    /// </summary>
    private MigrateToSeltaNoDialogViewModel? ViewModel => DataContext as MigrateToSeltaNoDialogViewModel;

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close(ViewModel?.CreateResult(MigrateToSeltaNoDialogAction.Cancel));
    }

    private void AddFiles_Click(object? sender, RoutedEventArgs e)
    {
        Close(ViewModel?.CreateResult(MigrateToSeltaNoDialogAction.AddFiles));
    }

    private void DoMigration_Click(object? sender, RoutedEventArgs e)
    {
        Close(ViewModel?.CreateResult(MigrateToSeltaNoDialogAction.DoMigration));
    }

    private void Close(MigrateToSeltaNoDialogResult? result)
    {
        var closeAction = RequestClose;
        if (closeAction is not null)
        {
            closeAction(result!);
            return;
        }

        // The object cast reaches Window.Close(object?) instead of calling this overload again.
        Close((object?)result);
    }
}
