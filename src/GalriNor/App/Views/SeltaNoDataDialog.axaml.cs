/*
 * Code-behind for a window whose buttons clear values on SeltaNoDataDialogViewModel or end the
 * dialog with a true or false result.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SeltaNoDataDialog : Window
{
    public event Action<bool>? RequestClose;

    public SeltaNoDataDialog()
    {
        InitializeComponent();
    }

    public SeltaNoDataDialog(SeltaNoDataDialogViewModel vm) : this()
    {
        DataContext = vm;
    }

    private SeltaNoDataDialogViewModel? ViewModel => DataContext as SeltaNoDataDialogViewModel;

    /// <summary>
    /// Does nothing unless DataContext is a SeltaNoDataDialogViewModel.
    /// </summary>
    private void OnRefreshClick(object? sender, RoutedEventArgs e) => ViewModel?.ClearValues();
    private void OnCancelClick(object? sender, RoutedEventArgs e) => RequestCloseDialog(false);
    private void OnOkClick(object? sender, RoutedEventArgs e) => RequestCloseDialog(true);

    /// <summary>
    /// A RequestClose subscriber receives the result instead of the window closing itself; without
    /// one, Close(result) ends the dialog.
    /// </summary>
    private void RequestCloseDialog(bool result)
    {
        if (RequestClose is not null)
            RequestClose(result);
        else
            Close(result);
    }
}
