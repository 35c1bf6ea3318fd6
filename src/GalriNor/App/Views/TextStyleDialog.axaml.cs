/*
 * Hosts a text style view model and closes with that model's result when it raises RequestClose.
 * ReplaceViewModel swaps in a fresh model and moves the close subscription to it.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using GalriNor.App.CAD.Models;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TextStyleDialog : Window
{
    /// <summary>
    /// The parameterless form starts with no styles and "Standard" selected.
    /// </summary>
    public TextStyleDialog()
        : this(new TextStyleDialogViewModel(Array.Empty<CadTextStyle>(), "Standard", null))
    {
    }

    public TextStyleDialog(TextStyleDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    public void ReplaceViewModel(IEnumerable<CadTextStyle> textStyles, string? selectedTextStyle)
    {
        // The old model is unhooked first, so a replaced model can no longer close this window.
        if (DataContext is TextStyleDialogViewModel currentViewModel)
        {
            currentViewModel.RequestClose -= OnRequestClose;
        }

        var viewModel = new TextStyleDialogViewModel(textStyles, selectedTextStyle, null);
        DataContext = viewModel;
        viewModel.RequestClose += OnRequestClose;
    }

    /// <summary>
    /// The handler unsubscribes before closing, so each view model can close the window at most
    /// once.
    /// </summary>
    private void OnRequestClose(TextStyleDialogResult? result)
    {
        if (DataContext is TextStyleDialogViewModel viewModel)
        {
            viewModel.RequestClose -= OnRequestClose;
        }

        Close(result);
    }
}
