using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class ViewTin3dDialog : Window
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
}
