/*
 * Avalonia user control whose content, defined in its XAML, binds to a
 * LabelDistanceOnlyDialogViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

// Size: 445 × 265.
public partial class LabelDistanceOnlyDialogContent : UserControl
{
    public const double DesignWidth = 445;
    public const double DesignHeight = 265;

    public LabelDistanceOnlyDialogContent()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor loads the XAML first, so the bindings then resolve
    /// against the assigned view model.
    /// </summary>
    public LabelDistanceOnlyDialogContent(LabelDistanceOnlyDialogViewModel vm) : this()
    {
        DataContext = vm;
    }
}
