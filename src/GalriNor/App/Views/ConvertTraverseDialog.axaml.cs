/*
 * A window whose Create, Show Calculation and Cancel handlers each ask the view model to build a
 * result for that action. The result is then handed to RequestClose subscribers, or returned
 * through Close when there are none.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ConvertTraverseDialog : Window
{
    private Action<ConvertTraverseDialogResult>? _closeRequest;

    public ConvertTraverseDialog()
    {
        InitializeComponent();
    }

    public ConvertTraverseDialog(ConvertTraverseDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    /// <summary>
    /// Explicit accessors store subscribers in _closeRequest, which CloseWith reads to decide
    /// whether the window closes itself.
    /// </summary>
    public event Action<ConvertTraverseDialogResult>? RequestClose
    {
        add
        {
            _closeRequest += value;
        }
        remove
        {
            _closeRequest -= value;
        }
    }

    /// <summary>
    /// This is null when DataContext is not a ConvertTraverseDialogViewModel, and then every
    /// handler passes a null result.
    /// </summary>
    private ConvertTraverseDialogViewModel? ViewModel => DataContext as ConvertTraverseDialogViewModel;

    private void OnCreate(object? sender, RoutedEventArgs e)
    {
        CloseWith(ViewModel?.BuildResult(ConvertTraverseDialogAction.CreateProfile));
    }

    private void OnShowCalculation(object? sender, RoutedEventArgs e)
    {
        CloseWith(ViewModel?.BuildResult(ConvertTraverseDialogAction.ShowCalculation));
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        CloseWith(ViewModel?.BuildResult(ConvertTraverseDialogAction.Cancel));
    }

    private void CloseWith(ConvertTraverseDialogResult? result)
    {
        // When any subscriber is attached, the window does not close itself; the subscriber is
        // handed the result and must close it.
        var handler = _closeRequest;
        if (handler is not null)
        {
            handler(result!);
            return;
        }

        Close(result);
    }
}
