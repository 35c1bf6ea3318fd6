/*
 * Window for the parcel calculator that wraps the view model's area-picking callback. While the
 * callback runs, this dialog and its owner window are hidden, and afterwards they are shown again.
 */
using System;
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ParcelCalculatorDialog : Window
{
    public ParcelCalculatorDialog()
    {
        InitializeComponent();
    }

    public ParcelCalculatorDialog(ParcelCalculatorDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;

        // Wrapping happens only when a callback is already set, and it captures that original.
        if (viewModel.GetClosedPolylineAreaAsync is not null)
        {
            var original = viewModel.GetClosedPolylineAreaAsync;
            viewModel.GetClosedPolylineAreaAsync = async () =>
            {
                var parent = Owner as Window;
                // Visibility is captured first so only windows that were visible get shown again
                // afterwards.
                var parentWasVisible = parent?.IsVisible == true;
                var dialogWasVisible = IsVisible;

                try
                {
                    if (dialogWasVisible)
                    {
                        Hide();
                    }

                    if (parentWasVisible)
                    {
                        parent!.Hide();
                    }

                    return await original();
                }
                finally
                {
                    // Runs even when the original throws; the owner is shown before the dialog so
                    // the dialog ends up on top and activated.
                    if (parentWasVisible)
                    {
                        parent!.Show();
                    }

                    if (dialogWasVisible)
                    {
                        Show();
                        Activate();
                    }
                }
            };
        }

        viewModel.RequestClose += Close;
        // Unsubscribing on close releases the window from the view model's event.
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }
}
