/*
 * Shows the topo point import view model in a window that closes with a result whenever the view
 * model asks it to.
 */
using Avalonia.Controls;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ImportTopoPointsDialog : Window
{
    public ImportTopoPointsDialog()
    {
        InitializeComponent();
    }

    public ImportTopoPointsDialog(ImportTopoPointsDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += Close;
        // Unsubscribe when the dialog closes
        Closed += (_, _) => vm.RequestClose -= Close;
    }

    private void Close(ImportTopoPointsDialogResult result)
    {
        // The object cast picks Window.Close, not this overload, so there is no recursion.
        Close((object)result);
    }
}
