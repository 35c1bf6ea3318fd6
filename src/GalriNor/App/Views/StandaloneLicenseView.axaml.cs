using Avalonia.Controls;

namespace GalriNor.App.Views;

/// <summary>
/// Code-behind for the standalone license activation form.
/// </summary>
public partial class StandaloneLicenseView : UserControl
{
    /// <summary>
    /// Fixed design size of the form in device-independent pixels.
    /// </summary>
    public const double DesignWidth = 997;
    public const double DesignHeight = 760;

    public StandaloneLicenseView()
    {
        InitializeComponent();
    }
}
