using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
/// <summary>
/// Window hosting the licence overview.
/// </summary>
public class LicenseDashboardDialog : Window
    {
        public LicenseDashboardDialog()
        {
            InitializeComponent();
        }

        public LicenseDashboardDialog(LicenseDashboardViewModel viewModel) : this()
        {
            DataContext = viewModel;
            // Close is used directly as the handler, so a RequestClose closes with no result.
            viewModel.RequestClose += Close;
        }
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
        }
    }
}
