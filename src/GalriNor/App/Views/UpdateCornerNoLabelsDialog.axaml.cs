using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public class UpdateCornerNoLabelsDialog : Window
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas TopLeftCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.RadioButton TopLeftRadio;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.RadioButton TopRightRadio;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.RadioButton BottomRightRadio;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas TopRightCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.RadioButton BottomLeftRadio;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.RadioButton CenterRadio;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox1;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas BottomLeftCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox2;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox3;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox4;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox5;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox6;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox7;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas BottomRightCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock CornerTextBlock1;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBox CornerTextBox1;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox8;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock CornerTextBlock2;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBox CornerTextBox2;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox9;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.CheckBox OptionCheckBox10;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBox CornerTextBox3;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock CornerTextBlock3;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Canvas ScaleCanvas;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock CornerTextBlock4;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.ComboBox CornerComboBox1;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock CornerTextBlock5;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.ComboBox CornerComboBox2;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.TextBlock CornerTextBlock6;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Button PrimaryButton;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    internal global::Avalonia.Controls.Button SecondaryButton;

    public UpdateCornerNoLabelsDialog()
    {
        InitializeComponent();
    }

    public UpdateCornerNoLabelsDialog(UpdateCornerNoLabelsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += CloseWithResult;
    }

    [SuppressMessage("Style", "IDE1006", Justification = "Generated code")]
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.15.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
        var nameScope = this.FindNameScope();
        this.TopLeftCanvas = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.Canvas>(StringTable.bBc());
        this.TopLeftRadio = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.RadioButton>(StringTable.bBD());
        this.TopRightRadio = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.RadioButton>(StringTable.bBd());
        this.BottomRightRadio = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.RadioButton>(StringTable.bBE());
        this.TopRightCanvas = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.Canvas>(StringTable.Ba());
        this.BottomLeftRadio = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.RadioButton>(StringTable.bBe());
        this.CenterRadio = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.RadioButton>(StringTable.bBF());
        this.OptionCheckBox1 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.bBf());
        this.BottomLeftCanvas = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.Canvas>(StringTable.bBG());
        this.OptionCheckBox2 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.alL());
        this.OptionCheckBox3 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.all());
        this.OptionCheckBox4 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.bBg());
        this.OptionCheckBox5 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.alN());
        this.OptionCheckBox6 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.aln());
        this.OptionCheckBox7 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.alO());
        this.BottomRightCanvas = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.Canvas>(StringTable.akb());
        this.CornerTextBlock1 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBlock>(StringTable.bBH());
        this.CornerTextBox1 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBox>(StringTable.aja());
        this.OptionCheckBox8 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.bBh());
        this.CornerTextBlock2 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBlock>(StringTable.bBI());
        this.CornerTextBox2 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBox>(StringTable.bBi());
        this.OptionCheckBox9 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.bBJ());
        this.OptionCheckBox10 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.CheckBox>(StringTable.bBj());
        this.CornerTextBox3 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBox>(StringTable.bBK());
        this.CornerTextBlock3 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBlock>(StringTable.bBk());
        this.ScaleCanvas = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.Canvas>(StringTable.bBL());
        this.CornerTextBlock4 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBlock>(StringTable.Ko());
        this.CornerComboBox1 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.ComboBox>(StringTable.KP());
        this.CornerTextBlock5 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBlock>(StringTable.Kp());
        this.CornerComboBox2 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.ComboBox>(StringTable.KQ());
        this.CornerTextBlock6 = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.TextBlock>(StringTable.Gx());
        this.PrimaryButton = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.Button>(StringTable.Bc());
        this.SecondaryButton = nameScope is null ? null : nameScope.Find<global::Avalonia.Controls.Button>(StringTable.BD());
    }

    private void CloseWithResult(UpdateCornerNoLabelsDialogResult result)
    {
        Close(result);
    }
}
