using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public class TechDescBoundaryPanel : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? TopCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? BottomCanvas;

    public TechDescBoundaryPanel()
    {
        InitializeComponent();
    }

    public TechDescBoundaryPanel(TechDescBoundaryDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

        var nameScope = this.FindNameScope();
        TopCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.CO());
        BottomCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.Cr());
    }
}
