/*
 * Dialog window bound to a CreateCornerMonDialogViewModel; it closes itself when the view model
 * raises RequestClose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CreateCornerMonDialog : Window
{
    public CreateCornerMonDialog()
    {
        InitializeComponent();
    }

    public CreateCornerMonDialog(CreateCornerMonDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += CloseDialog;
    }

    private void CloseDialog(CreateCornerMonDialogResult r)
    {
        // Passing r to Close makes it the value that ShowDialog callers receive.
        Close(r);
    }
}
