/*
 * Shows the align-parcel-to-monuments dialog, restoring its screen position from the view model
 * and writing it back on close. The view model closes the window through RequestClose, which
 * stores the result in DialogResult, captures the position and calls Close. The Closed handler
 * captures the position again and removes the RequestClose subscription.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia;
using GalriNor.App.Helpers;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class AlignParcelToMonumentsDialog : Window
{
    private AlignParcelToMonumentsDialogViewModel? _viewModel;

    public bool DialogResult { get; private set; }

    public AlignParcelToMonumentsDialog()
    {
        InitializeComponent();
    }

    public AlignParcelToMonumentsDialog(AlignParcelToMonumentsDialogViewModel viewModel) : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        // Manual startup location must be set before showing, or the window would ignore the saved
        // coordinates.
        if (viewModel.HasSavedDialogPosition)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(viewModel.SavedDialogPositionX, viewModel.SavedDialogPositionY);
        }

        viewModel.RequestClose += OnRequestClose;
        // Applies the saved position again once the window has opened, using the same check as the
        // constructor.
        Opened += (_, _) => ApplySavedPosition(viewModel);
        Closed += (_, _) =>
        {
            CaptureDialogPosition();
            viewModel.RequestClose -= OnRequestClose;
        };
    }

    private void OnRequestClose(bool result)
    {
        DialogResult = result;
        // Closing any other way reaches only the Closed capture and leaves DialogResult false.
        CaptureDialogPosition();
        Close(result);
    }

    private void ApplySavedPosition(AlignParcelToMonumentsDialogViewModel viewModel)
    {
        if (!viewModel.HasSavedDialogPosition)
        {
            return;
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = new PixelPoint(viewModel.SavedDialogPositionX, viewModel.SavedDialogPositionY);
    }

    private void CaptureDialogPosition()
    {
        // Does nothing when the window was built without a view model.
        _viewModel?.SetSavedDialogPosition(Position.X, Position.Y);
    }
}
