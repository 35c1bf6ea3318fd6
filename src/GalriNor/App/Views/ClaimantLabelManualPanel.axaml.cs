/*
 * Panel that loads its markup, optionally binds a manual claimant label view model, and publishes
 * fixed design dimensions.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ClaimantLabelManualPanel : UserControl
{
    /// <summary>
    /// Design size constants for outside code; nothing here applies them.
    /// </summary>
    public const double PanelDesignWidth = 408;
    public const double PanelDesignHeight = 280;

    public ClaimantLabelManualPanel()
    {
        InitializeComponent();
    }

    public ClaimantLabelManualPanel(ClaimantLabelManualViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }
}
