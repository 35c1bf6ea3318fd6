/*
 * Colour settings window that closes with the nullable short the view model raises, which the
 * ShowDialog caller then receives as the result.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// 渲染颜色设置窗口。
/// </summary>
public partial class ContourColorDialog : Window
{
    public ContourColorDialog()
    {
        InitializeComponent();
    }

    public ContourColorDialog(ContourColorDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        // The handler is held in a local so that the Closed callback can remove this exact
        // delegate instance.
        Action<short?> handler = result => Close(result);
        viewModel.RequestClose += handler;
        Closed += (_, _) =>
        {
            // Nulling the handler after removal turns any repeated Closed call into a no-op.
            if (handler != null)
            {
                viewModel.RequestClose -= handler;
                handler = null;
            }
        };
    }
}
