/*
 * Dialog for editing a KML reference point: button clicks forward save and remove to the view
 * model, and Apply closes the window, returning whether anything changed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class KmlReferencePointDialog : Window
{
    public KmlReferencePointDialog()
    {
        InitializeComponent();
    }

    public KmlReferencePointDialog(KmlReferencePointDialogViewModel vm) : this()
    {
        DataContext = vm;
    }

    /// <summary>
    /// Null unless DataContext holds this view model type.
    /// </summary>
    private KmlReferencePointDialogViewModel? ViewModel => DataContext as KmlReferencePointDialogViewModel;

    private void SaveReferencePoint_OnClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.SaveReferencePoint();
    }

    private void RemoveReferencePoint_OnClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.RemoveReferencePoint();
    }

    private void ApplyAndClose_OnClick(object? sender, RoutedEventArgs e)
    {
        // Returns false to the caller when there is no view model.
        Close(ViewModel?.HasChanges ?? false);
    }
}
