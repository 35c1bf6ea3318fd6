/*
 * Window for a DmsDecimalConverterDialogViewModel whose RequestClose is wired straight to the
 * window's Close and unwired once the window has closed.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class DmsDecimalConverterDialog : Window
{
    public DmsDecimalConverterDialog()
    {
        InitializeComponent();
    }

    public DmsDecimalConverterDialog(DmsDecimalConverterDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }
}
