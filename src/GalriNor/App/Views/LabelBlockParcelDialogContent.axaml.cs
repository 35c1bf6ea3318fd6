using Avalonia.Controls;

namespace GalriNor.App.Views;

/// <summary>
/// Embeddable panel for labelling blocks and parcels — no Window.
/// </summary>
public partial class LabelBlockParcelDialogContent : UserControl
{
    /// <summary>Panel width.</summary>
    public const double DialogWidth  = 660;

    /// <summary>Panel height.</summary>
    public const double DialogHeight = 500;

    /// <summary>
    /// The width and height constants above are exposed for hosts that size the panel.
    /// </summary>
    public LabelBlockParcelDialogContent()
    {
        InitializeComponent();
    }
}
