/*
 * Window for the TIN editor that takes its close and pick signals from the view model. On opening
 * it places itself near the owner's right edge. While a pick is running it hides and hands focus
 * to the owner, then shows and activates itself again afterwards.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class TinEditorDialog : Window
{
    public TinEditorDialog()
    {
        InitializeComponent(true);
        Opened += OnWindowOpened;
    }
    public TinEditorDialog(TinEditorDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        viewModel.RequestPickStarted += OnPickStarted;
        viewModel.RequestPickFinished += OnPickFinished;
    }

    private void PositionNearOwner()
    {
        if (Owner is not Window owner)
        {
            return;
        }

        var ownerPosition = owner.Position;
        var ownerSize = owner.ClientSize;
        // Example: owner at (100, 50), 1200 wide, dialog 350 wide gives X = 100 + max(20, 830) =
        // 930, Y = 150; Max keeps at least 20 px from the owner's left edge.
        Position = new PixelPoint(ownerPosition.X + Math.Max(20, (int)ownerSize.Width - (int)Width - 20), ownerPosition.Y + 100);
    }

    private void OnPickStarted()
    {
        Hide();
        // Activating the owner is posted at background priority, so it runs after the hide already
        // queued.
        Dispatcher.UIThread.Post(ActivateOwner, DispatcherPriority.Background);
    }

    private void OnPickFinished()
    {
        // Showing the dialog again is also deferred to the dispatcher rather than done inside the
        // view model's event.
        Dispatcher.UIThread.Post(RestoreDialogVisibility, DispatcherPriority.Background);
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        PositionNearOwner();
    }

    private void ActivateOwner()
    {
        Owner?.Activate();
    }

    private void RestoreDialogVisibility()
    {
        Show();
        Activate();
    }
}
