/*
 * Embeddable control form of the conformity view, which only binds the given view model as its
 * DataContext and has no close wiring of its own.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ConformityPanel : UserControl
{
    public ConformityPanel()
    {
        InitializeComponent();
    }

    public ConformityPanel(ConformityDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
