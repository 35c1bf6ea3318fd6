/*
 * Closes itself when the view model raises RequestClose, and returns that event's result object as
 * the dialog result.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ModifyBoundaryVertexModeDialog : Window
{
    public ModifyBoundaryVertexModeDialog()
    {
        InitializeComponent();
    }

    public ModifyBoundaryVertexModeDialog(ModifyBoundaryVertexModeDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += ViewModel_RequestClose;
    }

    private void ViewModel_RequestClose(ModifyBoundaryVertexModeDialogResult result)
    {
        Close(result);
    }
}
