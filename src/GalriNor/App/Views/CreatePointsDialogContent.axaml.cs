/*
 * Points dialog content control; its constructor only loads the XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalriNor.App.Views;

public partial class CreatePointsDialogContent : UserControl
{
    public CreatePointsDialogContent()
    {
        InitializeComponent();
    }
}
