/*
 * Hosts the standard title-block admin tool, closing when the view model requests it and passing
 * the commit flag as the dialog result.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Modal dialog for the standard title-block admin tool.
/// </summary>
public partial class StandardTitleBlocksDialog : Window
{
    public StandardTitleBlocksDialog()
    {
        InitializeComponent();
    }

    public StandardTitleBlocksDialog(StandardTitleBlocksDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        // Detaches on close so the view model does not keep this window alive.
        Closed += (_, _) => vm.RequestClose -= OnRequestClose;
    }

    private void OnRequestClose(bool committed) => Close(committed);
}
