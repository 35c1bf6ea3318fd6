/*
 * Settings window that binds its view model and closes with the bool the view model passes to
 * RequestClose, which then becomes the ShowDialog result.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// 公共测绘成果适配性文件出图设置对话框。
/// </summary>
public partial class ConformityCertificationSettingsDialog : Window
{
    public ConformityCertificationSettingsDialog()
    {
        InitializeComponent();
    }

    public ConformityCertificationSettingsDialog(ConformityCertificationDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        void OnRequestClose(bool ok) => Close(ok);
        viewModel.RequestClose += OnRequestClose;
        // Unsubscribing on Closed drops the view model's reference to this window.
        Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
    }
}
