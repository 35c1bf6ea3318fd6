/*
 * Dialog window bound to a center parcel label view model, which closes it by raising RequestClose
 * with the result to return.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CenterParcelLabelDialog : Window
{
    /// <summary>
    /// Loads markup only and leaves DataContext unset; the view-model constructor chains here
    /// first.
    /// </summary>
    public CenterParcelLabelDialog()
    {
        InitializeComponent();
    }

    public CenterParcelLabelDialog(CenterParcelLabelDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(CenterParcelLabelDialogResult result)
    {
        Close(result);
    }
}
