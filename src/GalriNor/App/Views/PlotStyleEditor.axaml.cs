/*
 * Raises the plot style editor view model's RequestClose again, with its string result, as
 * RequestClosePanel for whatever hosts this control.
 */
using System;
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PlotStyleEditor : UserControl
{
    private PlotStyleEditorViewModel? _viewModel;

    public event Action<string>? RequestClosePanel;

    public PlotStyleEditor()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Each DataContext change moves the subscription: the previous view model is unhooked
        // before the new one, if it is of this type, is hooked.
        if (_viewModel is not null)
        {
            _viewModel.RequestClose -= OnViewModelRequestClose;
        }
        
        _viewModel = DataContext as PlotStyleEditorViewModel;
        
        if (_viewModel is not null)
        {
            _viewModel.RequestClose += OnViewModelRequestClose;
        }
    }

    private void OnViewModelRequestClose(string result)
    {
        RequestClosePanel?.Invoke(result);
    }
}
