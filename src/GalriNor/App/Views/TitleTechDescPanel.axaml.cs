/*
 * Shows a TitleTechDescDialogViewModel. The view-model constructor only sets it as the data
 * context after the markup loads.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TitleTechDescPanel : UserControl
{
    public TitleTechDescPanel()
    {
        InitializeComponent();
    }

    public TitleTechDescPanel(TitleTechDescDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
