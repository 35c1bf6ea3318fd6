using System;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Threading;

using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    /// <summary>
    /// Modeless adjoining-parcel information panel.
    /// </summary>
    public partial class AdjoiningParcelInfoPanel : UserControl
    {
        public const double DesignWidth = 517.0;
        public const double DesignHeight = 540.0;

        public AdjoiningParcelInfoPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Takes the view model whose polygon-selection and segment-labeler requests this panel
        /// answers; it also becomes the DataContext.
        /// </summary>
        public AdjoiningParcelInfoPanel(AdjoiningParcelInfoDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;

            // Wire VM -> View requests.
            viewModel.RequestPolygonSelection += RequestPolygonSelectionAsync;
            viewModel.RequestSegmentLabeler += RequestSegmentLabelerAsync;

            // Unsubscribes on detach so the view model stops invoking a panel that has left the
            // visual tree.
            DetachedFromVisualTree += (_, _) =>
            {
                viewModel.RequestPolygonSelection -= RequestPolygonSelectionAsync;
                viewModel.RequestSegmentLabeler -= RequestSegmentLabelerAsync;
            };
        }

        /// <summary>
        /// Hides the panel while the operator picks a polygon, shows it again
        /// afterwards and hands the picked result to the view model.
        /// </summary>
        private async Task RequestPolygonSelectionAsync()
        {
            // Starts as Cancel so a missing view model or a throwing selection still leaves a
            // defined result.
            AdjoiningParcelInfoSelectionResult selection = AdjoiningParcelInfoSelectionResult.Cancel();
            IsVisible = false;
            try
            {
                if (DataContext is AdjoiningParcelInfoDialogViewModel viewModel)
                {
                    selection = await viewModel.SelectPolygonAsync();
                }
            }
            finally
            {
                // Runs in finally so the panel reappears even when selection throws or is
                // cancelled.
                await Dispatcher.UIThread.InvokeAsync(() => IsVisible = true);
            }

            // DataContext is read again after the await, so a result is applied only if a view
            // model is still attached.
            if (DataContext is AdjoiningParcelInfoDialogViewModel finalViewModel)
            {
                finalViewModel.ApplySelectionResult(selection);
            }
        }

        /// <summary>
        /// Hides the panel while the segment labeler runs and shows it again afterwards.
        /// </summary>
        private async Task RequestSegmentLabelerAsync()
        {
            IsVisible = false;
            try
            {
                if (DataContext is AdjoiningParcelInfoDialogViewModel viewModel)
                {
                    await viewModel.RunSegmentLabeler();
                }
            }
            finally
            {
                // Restores visibility whether or not the labeler completes normally.
                await Dispatcher.UIThread.InvokeAsync(() => IsVisible = true);
            }
        }
    }
}
