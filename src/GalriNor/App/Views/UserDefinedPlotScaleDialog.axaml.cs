using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class UserDefinedPlotScaleDialog : Window
{
    public UserDefinedPlotScaleDialog()
    {
        InitializeComponent();
        Opened += Window_Opened;
    }

    public UserDefinedPlotScaleDialog(UserDefinedPlotScaleDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    private UserDefinedPlotScaleDialogViewModel? ViewModel => DataContext as UserDefinedPlotScaleDialogViewModel;

    private void BtnOk_Click(object? sender, RoutedEventArgs e)
    {
        TryClose();
    }

    private void BtnCancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            TryClose();
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(null);
        }
    }

    private void TryClose()
    {
        if (ViewModel == null)
        {
            Close(null);
            return;
        }

        ViewModel.PlottingScale = PlotScaleInput.Text ?? string.Empty;

        if (ViewModel.TryBuildResult(out UserDefinedPlotScaleDialogResult? result, out string validationError))
        {
            Close(result);
            return;
        }

        _ = ShowValidationDialogAsync(StringTable.bbV(), validationError);
        PlotScaleInput.Focus();
        PlotScaleInput.SelectAll();
    }

    private async Task ShowValidationDialogAsync(string title, string message)
    {
        Window validationDialog = new()
        {
            Title = title,
            Width = 360,
            Height = 150,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = this.Background
        };

        Grid content = new()
        {
            Margin = new Thickness(16)
        };
        content.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        content.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        Button okButton = new()
        {
            Content = StringTable.aB(),
            Width = 90,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };
        content.Children.Add(okButton);
        validationDialog.Content = content;

        if (content.Children[1] is Button actionButton)
        {
            Grid.SetRow(actionButton, 1);
            actionButton.Click += (_, _) => validationDialog.Close();
        }

        await validationDialog.ShowDialog(this);
    }

    private void Window_Opened(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            PlotScaleInput.Focus();
            PlotScaleInput.SelectAll();
        });
    }
}
