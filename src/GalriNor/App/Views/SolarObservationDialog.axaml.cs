/*
 * Hosts the observation-entry window. It binds the view model, closes with the view model's commit
 * flag on request, and lets Enter run the add-observation command when that command can execute.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Modal dialog for entering solar observations.
/// </summary>
public partial class SolarObservationDialog : Window
{
    public SolarObservationDialog()
    {
        InitializeComponent();
    }

    public SolarObservationDialog(SolarObservationDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        // Unsubscribes on close so the view model stops holding a reference to this window.
        Closed += (_, _) => vm.RequestClose -= OnRequestClose;
    }

    /// <summary>
    /// The flag becomes the result returned to whoever awaited ShowDialog.
    /// </summary>
    private void OnRequestClose(bool committed) => Close(committed);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is SolarObservationDialogViewModel vm
            && vm.AddObservationCommand.CanExecute(null))
        {
            vm.AddObservationCommand.Execute(null);
            e.Handled = true;
        }
    }
}
