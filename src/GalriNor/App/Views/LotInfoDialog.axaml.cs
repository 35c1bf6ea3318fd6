/*
 * Window for a lot info view model that closes with the view model's result once RequestClose
 * fires.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class LotInfoDialog : Window
{
    public LotInfoDialog()
    {
        InitializeComponent();
    }

    public LotInfoDialog(LotInfoDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        // Removes the handler on close so the view model stops referencing the window.
        Closed += delegate { vm.RequestClose -= OnRequestClose; };
    }

    private void OnRequestClose(LotInfoDialogResult result)
    {
        Close(result);
    }
}
