using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public class SurveyReturnsPanel : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? HeaderCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? BodyCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? FooterCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? SummaryCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? ActionCanvas;

    public SurveyReturnsPanel()
    {
        InitializeComponent();
    }

    public SurveyReturnsPanel(SurveyReturnsDialogViewModel viewModel)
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
        HeaderCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.ln());
        BodyCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.BEm());
        FooterCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.BxI());
        SummaryCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.Bxi());
        ActionCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.he());
    }
}
