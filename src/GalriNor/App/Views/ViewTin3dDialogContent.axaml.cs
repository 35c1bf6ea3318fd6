using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public class ViewTin3dDialogContent : UserControl
{
    public const double ContentWidth = 460;
    public const double ContentHeight = 220;

    public ViewTin3dDialogContent()
    {
        InitializeComponent();
    }

    public ViewTin3dDialogContent(ViewTin3dDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    [SuppressMessage("Style", "IDE1006", Justification = "Generated code")]
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
