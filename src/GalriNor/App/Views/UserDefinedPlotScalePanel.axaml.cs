using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public class UserDefinedPlotScalePanel : UserControl
{
    public const double PanelWidth = 304;
    public const double PanelHeight = 188;

    public UserDefinedPlotScalePanel()
    {
        InitializeComponent();
    }

    public UserDefinedPlotScalePanel(UserDefinedPlotScaleDialogViewModel viewModel) : this()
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
