/*
 * Window loaded from its markup that shows a DaylightingDialogViewModel and closes with the
 * DaylightingDialogResult the view model raises through RequestClose, returning it as the dialog
 * result.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class DaylightingDialog : Window
{
    public DaylightingDialog()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public DaylightingDialog(DaylightingDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }

    private void Close(Models.Survey.DaylightingDialogResult result)
    {
        base.Close(result);
    }
}
