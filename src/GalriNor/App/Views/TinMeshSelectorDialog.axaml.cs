/*
 * Window that binds a TIN mesh selector view model and closes when it raises RequestClose,
 * returning the TinMeshSelectionResult as the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TinMeshSelectorDialog : Window
{
    public TinMeshSelectorDialog()
    {
        InitializeComponent(true);
    }
    public TinMeshSelectorDialog(TinMeshSelectorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    private void OnRequestClose(TinMeshSelectionResult result)
    {
        Close(result);
    }
}
