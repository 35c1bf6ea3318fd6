/*
 * Window bound to a view model that closes and returns the view model's result whenever the view
 * model raises RequestClose; the parameterless constructor sets no data context.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SegmentLabelerDialog : Window
{
    public SegmentLabelerDialog()
    {
        InitializeComponent();
    }

    public SegmentLabelerDialog(SegmentLabelerDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += CloseWithResult;
    }

    private void CloseWithResult(SegmentLabelerDialogResult result)
        => Close(result);
}
