using System;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalriNor.App.Models.Gnss;
using GalriNor.App.Services.Gnss;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Window wrapper hosting a <see cref="CustomCrsEditorViewModel"/>.
/// </summary>
public partial class CustomCrsEditorDialog : Window
{
    /// <summary>
    /// Used only when the editor is hosted as content on Android rather than shown as a window.
    /// </summary>
    public event Action<CustomCoordinateSystemDefinition?>? RequestClose;

    public CustomCrsEditorDialog()
    {
        InitializeComponent();
    }

    public CustomCrsEditorDialog(CustomCoordinateSystemDefinition? seed) : this()
    {
        var viewModel = new CustomCrsEditorViewModel(seed);
        DataContext = viewModel;
        // A calibration raises Definition with the same instance and changes the residuals in
        // place; the bindings are read again so the window shows the computed grid and residuals.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CustomCrsEditorViewModel.Definition))
            {
                DataContext = null;
                DataContext = viewModel;
            }
        };
    }

    private CustomCrsEditorViewModel? ViewModel => DataContext as CustomCrsEditorViewModel;

    private void SaveButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Null when no view model is attached, which the caller sees as a cancel.
        FinishAndClose(ViewModel?.GetUpdatedDefinition());
    }

    private void CancelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        FinishAndClose(null);
    }

    private void FinishAndClose(CustomCoordinateSystemDefinition? result)
    {
        // A window shown on Android is still closed normally; only an invisible host goes through
        // the event.
        if (OperatingSystem.IsAndroid() && !IsVisible)
        {
            // Content host on Android: route the result to the embedder
            // instead of trying to Close() a window that isn't shown.
            RequestClose?.Invoke(result);
            return;
        }

        Close(result);
    }
}
