using Avalonia.Controls;

namespace GalriNor.App.Views;

/// <summary>
/// License status summary control for the standalone app.
/// </summary>
public partial class StandaloneLicenseStatusView : UserControl
{
    public StandaloneLicenseStatusView()
    {
        // Only loads the XAML; bindings come from the inherited DataContext.
        InitializeComponent();
    }
}
