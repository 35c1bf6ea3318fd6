/*
 * A user control that shows the convert-layer view model, with public size constants and no logic
 * of its own.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ConvertLayerDialogContent : UserControl
{
    public const double PreferredWidth = 506.0;

    public const double PreferredHeight = 175.0;

    public ConvertLayerDialogContent()
    {
        InitializeComponent();
    }

    public ConvertLayerDialogContent(ConvertLayerDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
