/*
 * Connects the lineweight editor view model to its host: the view model's close request, carrying
 * a list of doubles, is raised again as RequestClosePanel.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class PlotLineweightEditor : UserControl
{
    private PlotLineweightEditorViewModel? _viewModel;

    public event System.Action<IReadOnlyList<double>>? RequestClosePanel;

    public PlotLineweightEditor()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Detaching from the old view model first means a replaced view model can no longer raise
        // a close through this control.
        if (_viewModel is not null)
        {
            _viewModel.RequestClose -= OnViewModelRequestClose;
        }
        
        _viewModel = DataContext as PlotLineweightEditorViewModel;
        
        if (_viewModel is not null)
        {
            _viewModel.RequestClose += OnViewModelRequestClose;
        }
    }

    private void OnViewModelRequestClose(IReadOnlyList<double> result)
    {
        RequestClosePanel?.Invoke(result);
    }
}
