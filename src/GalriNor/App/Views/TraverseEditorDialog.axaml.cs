/*
 * Modal traverse editor window that closes when its view model raises RequestClose, returning the
 * view model's result.
 */
using System;
using Avalonia.Controls;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TraverseEditorDialog : Window
{
    public TraverseEditorDialog()
    {
        InitializeComponent();
    }

    public TraverseEditorDialog(TraverseEditorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    /// <summary>
    /// Detaches the close handler however the window closes, so the view model's event stops
    /// referencing this window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is TraverseEditorDialogViewModel viewModel)
        {
            viewModel.RequestClose -= OnRequestClose;
        }

        base.OnClosed(e);
    }

    private void OnRequestClose(TraverseEditorDialogResult result)
    {
        // The result becomes the value returned to the caller awaiting ShowDialog.
        Close(result);
    }
}
