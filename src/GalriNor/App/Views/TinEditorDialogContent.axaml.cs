/*
 * User control that loads its XAML layout and can bind a TIN editor view model; the two constants
 * give a fixed content size.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalriNor.App.Views;

public partial class TinEditorDialogContent : UserControl
{
    public const double ContentWidth = 350;
    public const double ContentHeight = 510;

    public TinEditorDialogContent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public TinEditorDialogContent(ViewModels.TinEditorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
