/*
 * A window that turns the view model's two request events into closing itself with a
 * ConvertLayerDialogResult. The result pairs the chosen action with the selected destination
 * layer. Both handlers are detached when the window closes.
 */
using System;
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ConvertLayerDialog : Window
{
    private readonly ConvertLayerDialogViewModel? _viewModel;

    public ConvertLayerDialog()
    {
        InitializeComponent();
    }

    public ConvertLayerDialog(ConvertLayerDialogViewModel vm) : this()
    {
        _viewModel = vm;
        DataContext = vm;
        vm.RequestSelectObjects += OnRequestSelectObjects;
        vm.RequestClose += OnRequestClose;
        Closed += (s, e) =>
        {
            vm.RequestSelectObjects -= OnRequestSelectObjects;
            vm.RequestClose -= OnRequestClose;
        };
    }

    private void OnRequestSelectObjects()
    {
        // If no view model was supplied, the layer falls back to an empty string, so the result
        // never carries a null layer name.
        Close(new ConvertLayerDialogResult(ConvertLayerDialogAction.SelectObjects, _viewModel?.SelectedDestinationLayer ?? string.Empty));
    }

    private void OnRequestClose()
    {
        Close(new ConvertLayerDialogResult(ConvertLayerDialogAction.Convert, _viewModel?.SelectedDestinationLayer ?? string.Empty));
    }
}
