using Avalonia.Controls;

namespace GalriNor.App.Views;

/// <summary>
/// Embeddable panel for area labels — no Window.
/// </summary>
public partial class LabelAreaPanel : UserControl
{
    /// <summary>
    /// Has no view model constructor; DataContext is set by the host.
    /// </summary>
    public LabelAreaPanel()
    {
        InitializeComponent();
    }
}
