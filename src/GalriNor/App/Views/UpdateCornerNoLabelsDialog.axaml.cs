using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class UpdateCornerNoLabelsDialog : Window
{
    public UpdateCornerNoLabelsDialog()
    {
        InitializeComponent();
    }

    public UpdateCornerNoLabelsDialog(UpdateCornerNoLabelsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += CloseWithResult;
    }

    private void CloseWithResult(UpdateCornerNoLabelsDialogResult result)
    {
        Close(result);
    }
}
