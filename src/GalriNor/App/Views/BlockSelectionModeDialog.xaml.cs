/*
 * Shows a modal choice of block selection mode. The dialog closes with whatever result the view
 * model raises through RequestClose.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;
using System;

namespace GalriNor.App.Views;

public partial class BlockSelectionModeDialog : Window
{
    public BlockSelectionModeDialog()
    {
        InitializeComponent();
    }

    public BlockSelectionModeDialog(BlockSelectionModeDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += new Action<BlockSelectionModeDialogResult>(OnRequestClose);
    }

    private void OnRequestClose(BlockSelectionModeDialogResult result)
    {
        // The handler is detached on this close path, and only if DataContext is still the view
        // model. That runs before Close, so a later RequestClose does not call Close again on this
        // window.
        if (base.DataContext is BlockSelectionModeDialogViewModel blockSelectionModeDialogViewModel)
        {
            blockSelectionModeDialogViewModel.RequestClose -= new Action<BlockSelectionModeDialogResult>(OnRequestClose);
        }
        Close(result);
    }
}
