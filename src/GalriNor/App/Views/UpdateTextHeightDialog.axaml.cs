using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class UpdateTextHeightDialog : Window
{
    public UpdateTextHeightDialog()
    {
        InitializeComponent();
    }

    private void CloseWithResult(GalriNor.App.CAD.Annotation.UpdateTextHeightOptions? result)
    {
        Close(result);
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        e.Handled = true;
        Close(null);
    }
}
