/*
 * User control that shows a lot info view model; the parameterless constructor leaves DataContext
 * unset.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class LotInfoPanel : UserControl
{
    public LotInfoPanel()
    {
        InitializeComponent();
    }

    public LotInfoPanel(LotInfoDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
