/*
 * Window for the insert/remove corner action view model, closing with the view model's result,
 * which may be null, when it raises RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;
using GalriNor.App.Models;

namespace GalriNor.App.Views;

public partial class InsertRemoveCornerActionDialog : Window
{
    public InsertRemoveCornerActionDialog()
    {
        InitializeComponent();
    }

    public InsertRemoveCornerActionDialog(InsertRemoveCornerActionDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
    }

    private void Close(InsertRemoveCornerActionDialogResult? result)
    {
        // The cast selects Window.Close(object?), so a null result closes the window without a
        // result.
        Close((object?)result);
    }
}
