/*
 * Window hosting the find-text view model. It focuses the search box when opened, runs a find on
 * Enter, closes on Escape, and closes when the view model raises RequestClose.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class FindTextDialog : Window
{
    public FindTextDialog()
    {
        InitializeComponent();
        // Focus is set on Opened, after the markup controls exist and the window is shown.
        Opened += OnOpened;
    }

    public FindTextDialog(FindTextViewModel vm)
        : this()
    {
        DataContext = vm;
        vm.RequestClose += Close;
    }

    private FindTextViewModel? ViewModel => DataContext as FindTextViewModel;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ViewModel?.RefreshFind();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// This handler only asks the view model to zoom to the selection, so the window stays open.
    /// </summary>
    private void OnClick_Close(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ViewModel?.ZoomToSelected();
    }

    /// <summary>
    /// Closes the window on Escape as the key reaches the window itself. Every other key goes on to
    /// the base handling.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        FindTextBox.Focus();
    }
}
