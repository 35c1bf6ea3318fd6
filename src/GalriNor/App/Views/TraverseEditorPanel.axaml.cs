using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TraverseEditorPanel : UserControl
{
    public TraverseEditorPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shares the dialog's view model so panel edits reach the same traverse.
    /// </summary>
    public TraverseEditorPanel(TraverseEditorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
