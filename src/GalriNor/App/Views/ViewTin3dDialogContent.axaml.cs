using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ViewTin3dDialogContent : UserControl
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
}
