/*
 * Code-behind for Avalonia label views: a parcel-number panel, a point-coordinates dialog window
 * with a separate content control, and a layer-properties window. Each constructor that takes a
 * view model chains to the parameterless one, so the XAML components are loaded before DataContext
 * is set. The parcel panel lets a press on an already selected suffix radio clear that suffix in
 * the view model. The coordinates window closes itself with whatever result its view model raises.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class LabelParcelNoPanel : UserControl
{
    public LabelParcelNoPanel()
    {
        InitializeComponent();
        RegisterSuffixRadioHandlers();
    }

    public LabelParcelNoPanel(LabelParcelNoDialogViewModel viewModel) : this()
    {
        // Set before DataContext is assigned, so bindings see the flag from their first
        // evaluation.
        viewModel.UseAndroidSharedLayout = true;
        DataContext = viewModel;
    }

    /// <summary>
    /// Tunnel routing runs these handlers before the radio's own handling, and a handled press goes
    /// no further.
    /// </summary>
    private void RegisterSuffixRadioHandlers()
    {
        AlphabeticSuffixRadio.AddHandler(PointerPressedEvent, OnAlphabeticSuffixPointerPressed, RoutingStrategies.Tunnel);
        NumericSuffixRadio.AddHandler(PointerPressedEvent, OnNumericSuffixPointerPressed, RoutingStrategies.Tunnel);
        AlphabeticSuffixComplexRadio.AddHandler(PointerPressedEvent, OnAlphabeticSuffixComplexPointerPressed, RoutingStrategies.Tunnel);
        NumericSuffixComplexRadio.AddHandler(PointerPressedEvent, OnNumericSuffixComplexPointerPressed, RoutingStrategies.Tunnel);
    }

    // Pressing a suffix radio that is already selected clears that suffix.
    private void OnAlphabeticSuffixPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // An unselected radio leaves the event unhandled, so ordinary selection goes ahead.
        if (DataContext is LabelParcelNoDialogViewModel vm && vm.AlphabeticSuffixSelected)
        {
            vm.ClearAlphabeticSuffix();
            e.Handled = true;
        }
    }

    private void OnNumericSuffixPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is LabelParcelNoDialogViewModel vm && vm.NumericSuffixSelected)
        {
            vm.ClearNumericSuffix();
            e.Handled = true;
        }
    }

    private void OnAlphabeticSuffixComplexPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is LabelParcelNoDialogViewModel vm && vm.AlphabeticSuffixComplexSelected)
        {
            vm.ClearAlphabeticSuffixComplex();
            e.Handled = true;
        }
    }

    private void OnNumericSuffixComplexPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is LabelParcelNoDialogViewModel vm && vm.NumericSuffixComplexSelected)
        {
            vm.ClearNumericSuffixComplex();
            e.Handled = true;
        }
    }
}

public partial class LabelPointCoordinatesDialog : Window
{
    public LabelPointCoordinatesDialog()
    {
        InitializeComponent();
    }

    public LabelPointCoordinatesDialog(LabelPointCoordinatesDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // The view model's result becomes the dialog result passed back to whoever awaited the
        // window.
        viewModel.RequestClose += result => Close(result);
    }
}

public partial class LabelPointCoordinatesDialogContent : UserControl
{
    public const double DesignWidth = 760;
    public const double DesignHeight = 452;

    public LabelPointCoordinatesDialogContent()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Unlike the window, this content has no RequestClose wiring, so closing is left to whatever
    /// hosts it.
    /// </summary>
    public LabelPointCoordinatesDialogContent(LabelPointCoordinatesDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}

public partial class LayerPropertiesDialog : Window
{
    public LayerPropertiesDialog()
    {
        InitializeComponent();
    }
}
