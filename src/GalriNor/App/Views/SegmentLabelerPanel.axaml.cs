/*
 * Hosts the segment labeler view and exposes fixed canvas dimensions as public constants. The
 * view-model constructor loads the markup first, then binds the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SegmentLabelerPanel : UserControl
{
    public const double CanvasWidth = 509;
    public const double CanvasHeight = 327;

    public SegmentLabelerPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the markup is loaded before DataContext is
    /// assigned.
    /// </summary>
    public SegmentLabelerPanel(SegmentLabelerDialogViewModel vm)
        : this()
    {
        DataContext = vm;
    }
}
