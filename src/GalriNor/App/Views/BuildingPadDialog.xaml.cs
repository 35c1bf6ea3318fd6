/*
 * A modal dialog that closes with the boolean the view model raises through RequestClose. It drops
 * that subscription once the window has closed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;
using System;

namespace GalriNor.App.Views;

public partial class BuildingPadDialog : Window
{
    public BuildingPadDialog()
    {
        // The XAML is loaded directly through AvaloniaXamlLoader rather than through a generated
        // InitializeComponent.
        AvaloniaXamlLoader.Load(this);
    }

    public BuildingPadDialog(BuildingPadDialogViewModel viewModel)
        : this()
    {
        base.DataContext = viewModel;
        viewModel.RequestClose += new Action<bool>(OnRequestClose);
        Closed += delegate
        {
            viewModel.RequestClose -= new Action<bool>(OnRequestClose);
        };
    }

    private void OnRequestClose(bool result)
    {
        Close(result);
    }
}
