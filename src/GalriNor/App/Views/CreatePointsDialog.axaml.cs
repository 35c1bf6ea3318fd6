/*
 * Window for creating points that takes the view model as its DataContext and closes when the view
 * model raises RequestClose.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;
using GalriNor.App.Models;

namespace GalriNor.App.Views;

public partial class CreatePointsDialog : Window
{
    public CreatePointsDialog()
    {
        InitializeComponent();
    }

    public CreatePointsDialog(CreatePointsDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += CloseDialog;
    }

    private void CloseDialog(CreatePointsDialogResult r)
    {
        // r becomes the value returned by the awaited ShowDialog call.
        Close(r);
    }
}
