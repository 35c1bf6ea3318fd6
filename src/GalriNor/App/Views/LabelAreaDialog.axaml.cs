/*
 * Hosts the area label view model in a window that closes with the view model's result on request.
 */
using Avalonia.Controls;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;
using System;

namespace GalriNor.App.Views;

public partial class LabelAreaDialog : Window
{
    private LabelAreaDialogViewModel? _vm;
    /// <summary>
    /// Holds the delegate subscribed to RequestClose so the close handler can remove it.
    /// </summary>
    private Action<LabelAreaDialogResult>? _onClose;

    public LabelAreaDialog()
    {
        InitializeComponent();
    }

    public LabelAreaDialog(LabelAreaDialogViewModel vm) : this()
    {
        _vm = vm;
        DataContext = vm;
        _onClose = Close;
        vm.RequestClose += _onClose;
        Closed += Dialog_Closed;
    }

    // Unsubscribe when the dialog closes so the view model can be GC'd
    private void Dialog_Closed(object? sender, EventArgs e)
    {
        if (_vm is not null && _onClose is not null)
            _vm.RequestClose -= _onClose;
        // Detaches this handler so that it runs only once.
        Closed -= Dialog_Closed;
    }

    private void Close(LabelAreaDialogResult result)
    {
        // The cast calls Window.Close, which hands the result to the dialog's caller.
        Close((object?)result);
    }
}
