/*
 * Window that shows a lot description view model, then closes and hands back the view model's
 * result when the view model raises RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class LotDescriptionDialog : Window
{
    public LotDescriptionDialog()
    {
        InitializeComponent();
    }

    public LotDescriptionDialog(LotDescriptionDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        // Unsubscribes on close so the view model no longer holds a reference to this window.
        Closed += delegate { vm.RequestClose -= OnRequestClose; };
    }

    private void OnRequestClose(Models.Survey.LotDescriptionDialogResult result)
    {
        Close(result);
    }
}
