/*
 * Window code-behind that takes its view model as DataContext and closes with that view model's
 * boolean result on RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class GeodeticEngineerInfoDialog : Window {
    public GeodeticEngineerInfoDialog() {
        InitializeComponent();
    }

    public GeodeticEngineerInfoDialog(GeodeticEngineerInfoDialogViewModel viewModel) : this() {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        // Unsubscribing on close stops the view model from keeping a handler into a window that is
        // gone.
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }

    private void Close(bool result) => base.Close(result);
}
