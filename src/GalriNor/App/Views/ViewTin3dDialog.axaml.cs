using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public class ViewTin3dDialog : Window
{
    public ViewTin3dDialog()
    {
        InitializeComponent();
    }

    public ViewTin3dDialog(ViewTin3dDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += CloseWithResult;
        Closed += (_, _) => viewModel.RequestClose -= CloseWithResult;
    }

    private void CloseWithResult(ViewTin3dDialogResult result)
    {
        Close(result);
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
