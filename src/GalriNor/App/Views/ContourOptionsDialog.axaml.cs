/*
 * Options window that wires two hooks into its view model: a delegate that opens
 * ContourLabelsDialog modally over this window and returns its bool, and a RequestClose event tied
 * directly to Close.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// 绘制等压线窗口。
/// </summary>
public partial class ContourOptionsDialog : Window
{
    public ContourOptionsDialog()
    {
        InitializeComponent();
    }

    public ContourOptionsDialog(ContourOptionsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.ShowContourLabelsDialogAsync = async labelsViewModel =>
        {
            var dialog = new ContourLabelsDialog(labelsViewModel);
            // Passing this window as owner makes the labels dialog modal to the options window.
            return await dialog.ShowDialog<bool>(this);
        };
        // Close is subscribed as a method group, and the later removal still works because an
        // equal delegate for the same method and target is removed.
        viewModel.RequestClose += Close;
        Closed += (_, _) =>
        {
            // After closing, the view model's delegate is replaced with one that returns false
            // without showing anything, so it no longer captures this window.
            viewModel.ShowContourLabelsDialogAsync = _ => Task.FromResult(false);
            viewModel.RequestClose -= Close;
        };
    }
}
