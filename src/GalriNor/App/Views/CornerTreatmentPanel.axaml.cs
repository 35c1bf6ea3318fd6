/*
 * A user control that displays the corner-treatment view model without subscribing to any of its
 * events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Interaction logic for CornerTreatmentPanel.axaml
/// </summary>
public partial class CornerTreatmentPanel : UserControl
{
    public CornerTreatmentPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This panel uses the same view model type as CornerTreatmentDialog but leaves closing to
    /// whatever hosts it.
    /// </summary>
    public CornerTreatmentPanel(CornerTreatmentDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
