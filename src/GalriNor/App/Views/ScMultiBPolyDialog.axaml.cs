/*
 * Window for a view model that closes with whatever result the view model raises through
 * RequestClose. Escape runs the view model's cancel command and Enter its convert command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ScMultiBPolyDialog : Window
{
    public ScMultiBPolyDialog()
    {
        InitializeComponent();
    }

    public ScMultiBPolyDialog(ScMultiBPolyDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += CloseWithResult;
        // Drops the subscription once the window has closed, so a later RequestClose from the view
        // model no longer calls Close on this window.
        Closed += (_, _) => viewModel.RequestClose -= CloseWithResult;
    }

    private void CloseWithResult(ScMultiBPolyDialogResult result)
        => Close(result);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Without this view model, for example after the parameterless constructor, keys are left
        // unhandled.
        if (DataContext is not ScMultiBPolyDialogViewModel vm)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            vm.CancelCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            vm.ConvertCommand.Execute(null);
            e.Handled = true;
        }
    }
}
