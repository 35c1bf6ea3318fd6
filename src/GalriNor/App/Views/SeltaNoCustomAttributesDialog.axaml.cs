/*
 * Code-behind for a window whose buttons call SeltaNoCustomAttributesDialogViewModel methods or
 * end the dialog with a true or false result.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SeltaNoCustomAttributesDialog : Window
{
    public event Action<bool>? RequestClose;

    public SeltaNoCustomAttributesDialog()
    {
        InitializeComponent();
    }

    public SeltaNoCustomAttributesDialog(SeltaNoCustomAttributesDialogViewModel vm) : this()
    {
        DataContext = vm;
    }

    private SeltaNoCustomAttributesDialogViewModel? ViewModel => DataContext as SeltaNoCustomAttributesDialogViewModel;

    /// <summary>
    /// These do nothing when DataContext is not that view model, as after the parameterless
    /// constructor.
    /// </summary>
    private void OnAddRemarkClick(object? sender, RoutedEventArgs e) => ViewModel?.AddRow();
    private void OnDeleteSelectedClick(object? sender, RoutedEventArgs e) => ViewModel?.Reset();
    private void OnOkClick(object? sender, RoutedEventArgs e) => RequestCloseDialog(true);
    private void OnCancelClick(object? sender, RoutedEventArgs e) => RequestCloseDialog(false);

    /// <summary>
    /// With a RequestClose subscriber the result goes only to that event and the window is not
    /// closed here; otherwise Close makes it the window's result.
    /// </summary>
    private void RequestCloseDialog(bool result)
    {
        if (RequestClose is not null)
            RequestClose(result);
        else
            Close(result);
    }
}
