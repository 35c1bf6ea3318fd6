/*
 * Provides the code-behind for a 500 by 363 mesh selector panel: it loads its XAML markup and,
 * when given a view model, binds it as the data context.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TinMeshSelectorDialogContent : UserControl
{
    public const double ViewportWidth = 500d;
    public const double ViewportHeight = 363d;

    public TinMeshSelectorDialogContent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public TinMeshSelectorDialogContent(TinMeshSelectorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
