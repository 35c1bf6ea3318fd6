/*
 * Shows the import dialog window bound to its view model, and closes it with the view model's
 * result when the view model raises its close request.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ImportFieldDataDialog : Window
{
    public ImportFieldDataDialog() => this.InitializeComponent();

    public ImportFieldDataDialog(ImportFieldDataDialogViewModel vm) : this()
    {
        this.DataContext = vm;
        vm.RequestClose += this.Close;
    }

    private void Close(ImportFieldDataDialogResult result)
    {
        // The object cast picks Window's Close(object) overload instead of calling this method
        // again.
        this.Close((object)result);
    }
}
