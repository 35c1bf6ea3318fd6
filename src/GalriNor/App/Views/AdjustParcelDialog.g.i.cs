using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class AdjustParcelDialog : Avalonia.Controls.Window
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

        var nameScope = this.FindNameScope();
        ReportTextBox = nameScope?.Find<global::Avalonia.Controls.TextBox>(global::Localization.StringTable.de());
    }
}
