/*
 * Track elevation window that closes when its view model raises RequestClose. It forwards points
 * picked elsewhere to the view model's UpdateElevation.
 */
using Avalonia.Controls;
using GalriNor.App.CAD.Entities;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TrackElevationDialog : Window
{
    public TrackElevationDialog()
    {
        InitializeComponent();
    }

    public TrackElevationDialog(TrackElevationDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
    }

    private TrackElevationDialogViewModel? ViewModel => DataContext as TrackElevationDialogViewModel;

    public void HandlePointPicked(ScPoint point)
    {
        // Does nothing when the data context is not a track elevation view model, as after the
        // parameterless constructor.
        ViewModel?.UpdateElevation(point);
    }
}
