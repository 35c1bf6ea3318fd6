/*
 * Closes the window when the view model asks, and hands back the view model's boolean as the
 * dialog result.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MappingFileDialog : Window
{
    public MappingFileDialog()
    {
        InitializeComponent();
    }

    public MappingFileDialog(MappingFileDialogViewModel vm) : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(bool ok)
    {
        Close(ok);
    }
}
