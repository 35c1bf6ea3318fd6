using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;

namespace GalriNor.App.Views;

public class TableClaimantDialogContent : UserControl
{
    public const double CompactWidth = 340;
    public const double ExpandedWidth = 420;

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? RootCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox? ReturnsCheckBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox? TechDescCheckBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox? BoundaryCheckBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? OptionsCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox? SignatureCheckBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox? DeclarationCheckBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox? ConsentCheckBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox? ConfirmCheckBox;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas? ContentCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Button? OkButton;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Button? CancelButton;

    public TableClaimantDialogContent()
    {
        InitializeComponent();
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
        RootCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.BxQ());
        ReturnsCheckBox = (global::Avalonia.Controls.CheckBox?)nameScope?.Find(StringTable.Bxq());
        TechDescCheckBox = (global::Avalonia.Controls.CheckBox?)nameScope?.Find(StringTable.Ju());
        BoundaryCheckBox = (global::Avalonia.Controls.CheckBox?)nameScope?.Find(StringTable.JU());
        OptionsCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.BxR());
        SignatureCheckBox = (global::Avalonia.Controls.CheckBox?)nameScope?.Find(StringTable.alL());
        DeclarationCheckBox = (global::Avalonia.Controls.CheckBox?)nameScope?.Find(StringTable.all());
        ConsentCheckBox = (global::Avalonia.Controls.CheckBox?)nameScope?.Find(StringTable.aln());
        ConfirmCheckBox = (global::Avalonia.Controls.CheckBox?)nameScope?.Find(StringTable.alO());
        ContentCanvas = (global::Avalonia.Controls.Canvas?)nameScope?.Find(StringTable.he());
        OkButton = (global::Avalonia.Controls.Button?)nameScope?.Find(StringTable.JZ());
        CancelButton = (global::Avalonia.Controls.Button?)nameScope?.Find(StringTable.BD());
    }
}
