/*
 * Hosts the conformance report view model in a window and turns both of its requests into a closed
 * dialog, so the caller awaiting ShowDialog always receives a ConformanceReportDialogResult.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ConformanceReportDialog : Window
{
    public ConformanceReportDialog()
    {
        InitializeComponent();
    }

    public ConformanceReportDialog(ConformanceReportDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel;

        void OnRequestClose(ConformanceReportDialogResult result) => Close(result);
        // A layer pick also ends the dialog, with the pick target wrapped in the result for the
        // caller to act on.
        void OnRequestLayerPick(ConformanceReportLayerPickTarget target) => Close(new ConformanceReportDialogResult(target));

        viewModel.RequestClose += OnRequestClose;
        viewModel.RequestLayerPick += OnRequestLayerPick;
        // Removing both handlers on Closed stops the view model's events from keeping this closed
        // window referenced.
        Closed += (_, _) =>
        {
            viewModel.RequestClose -= OnRequestClose;
            viewModel.RequestLayerPick -= OnRequestLayerPick;
        };
    }
}
