/*
 * Window for the license dashboard that takes its view model as DataContext.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
public partial class LicenseDashboardDialog : Window
    {
        public LicenseDashboardDialog()
        {
            InitializeComponent();
        }

        public LicenseDashboardDialog(LicenseDashboardViewModel viewModel) : this()
        {
            DataContext = viewModel;
            // RequestClose is wired straight to Close, so the window closes without returning a
            // result.
            viewModel.RequestClose += Close;
        }
    }
}
