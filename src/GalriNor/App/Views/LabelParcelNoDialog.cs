/*
 * Code-behind for a dialog window whose view model decides when to close and with what result. The
 * view-model constructor links the view model's RequestClose event to closing the window and
 * unlinks it once the window has closed. Pointer handlers on four suffix radio buttons let a press
 * on an already selected option clear that option through the view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class LabelParcelNoDialog : Window
{
    /// <summary>
    /// Kept only so OnClosed can unsubscribe; it stays null when the parameterless constructor is
    /// used, and then nothing is unsubscribed.
    /// </summary>
    private LabelParcelNoDialogViewModel? _viewModel;
    
    public LabelParcelNoDialog()
    {
        InitializeComponent();
        AddHandlers();
    }
    
    public LabelParcelNoDialog(LabelParcelNoDialogViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        
        // Raising RequestClose closes the window with the given result, which a caller awaiting
        // the dialog receives.
        viewModel.RequestClose += OnRequestClose;
        Closed += OnClosed;
    }
    
    private void OnRequestClose(Models.LabelParcelNoDialogResult result)
    {
        Close(result);
    }
    
    private void OnClosed(object? sender, EventArgs e)
    {
        if (_viewModel != null)
        {
            // Unsubscribing keeps the view model's event from holding a reference to the closed
            // window.
            _viewModel.RequestClose -= OnRequestClose;
        }
    }
    
    private void AddHandlers()
    {
        // Tunnel routing runs these handlers before the radio button handles the press itself.
        AlphabeticSuffixRadio.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, OnAlphabeticRadioPressed, RoutingStrategies.Tunnel);
        NumericSuffixRadio.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, OnNumericRadioPressed, RoutingStrategies.Tunnel);
        AlphabeticSuffixComplexRadio.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, OnAlphabeticComplexRadioPressed, RoutingStrategies.Tunnel);
        NumericSuffixComplexRadio.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, OnNumericComplexRadioPressed, RoutingStrategies.Tunnel);
    }
    
    private void OnAlphabeticRadioPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Acts only when this option is already selected; marking the press handled stops it from
        // reaching later handlers that skip handled events.
        if (DataContext is LabelParcelNoDialogViewModel viewModel && viewModel.AlphabeticSuffixSelected)
        {
            viewModel.ClearAlphabeticSuffix();
            e.Handled = true;
        }
    }
    
    private void OnNumericRadioPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is LabelParcelNoDialogViewModel viewModel && viewModel.NumericSuffixSelected)
        {
            viewModel.ClearNumericSuffix();
            e.Handled = true;
        }
    }
    
    private void OnAlphabeticComplexRadioPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is LabelParcelNoDialogViewModel viewModel && viewModel.AlphabeticSuffixComplexSelected)
        {
            viewModel.ClearAlphabeticSuffixComplex();
            e.Handled = true;
        }
    }
    
    private void OnNumericComplexRadioPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (DataContext is LabelParcelNoDialogViewModel viewModel && viewModel.NumericSuffixComplexSelected)
        {
            viewModel.ClearNumericSuffixComplex();
            e.Handled = true;
        }
    }
}
