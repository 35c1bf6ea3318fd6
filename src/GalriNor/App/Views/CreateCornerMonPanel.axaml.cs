/*
 * Embeddable panel bound to a CreateCornerMonDialogViewModel; unlike the dialog, it does not
 * subscribe to RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CreateCornerMonPanel : UserControl
{
    public CreateCornerMonPanel()
    {
        InitializeComponent();
    }

    public CreateCornerMonPanel(CreateCornerMonDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
