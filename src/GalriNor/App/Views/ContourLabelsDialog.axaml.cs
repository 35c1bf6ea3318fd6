/*
 * Labels window that binds its view model and closes with the bool raised through RequestClose;
 * ContourOptionsDialog opens it modally and awaits that bool.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// 绘制点击注记窗口。
/// </summary>
public partial class ContourLabelsDialog : Window
{
    public ContourLabelsDialog()
    {
        InitializeComponent();
    }

    public ContourLabelsDialog(ContourLabelsDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        void OnRequestClose(bool ok) => Close(ok);
        viewModel.RequestClose += OnRequestClose;
        // Removing the handler on Closed keeps the view model from holding this window.
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }
}
