/*
 * Binds the point-labels view model to a user control; unlike the point-labels dialog it wires no
 * RequestClose handling.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class EditPointLabelsAndroidPanel : UserControl
{
    public EditPointLabelsAndroidPanel()
    {
        InitializeComponent();
    }

    public EditPointLabelsAndroidPanel(EditPointLabelsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
