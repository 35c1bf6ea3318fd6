/*
 * Panel for the parcel database whose row handler runs the view model's zoom-selected command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ParcelDatabasePanel : UserControl
{
    public ParcelDatabasePanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Takes tap event args; does nothing unless DataContext is the database view model and the
    /// command's CanExecute(null) returns true.
    /// </summary>
    private void OnTableRowPointerPressed(object? sender, TappedEventArgs e)
    {
        if (DataContext is ParcelDatabaseDialogViewModel viewModel && viewModel.ZoomSelectedCommand.CanExecute(null))
        {
            viewModel.ZoomSelectedCommand.Execute(null);
        }
    }
}
