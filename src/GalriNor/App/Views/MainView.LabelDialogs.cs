/*
 * Opens the label, topo import and corner action dialogs. On mobile each one is shown as an
 * in-view control dialog, and on desktop as a modal window over DialogOwner. Every method first
 * stores the view model in a small helper object whose Subscribe and Unsubscribe methods are
 * handed to ShowControlDialogWhenVisible on mobile. The corner-number and distance-only dialogs
 * have no dedicated window class, so on desktop they get a generated window. For those two, the
 * method attaches a close handler before showing the window and detaches it in a finally block.
 * The ImportTopoPointsBinding helper adds and removes its handler on the view model's RequestClose
 * event.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Localization;
using GalriNor.App.CAD.Annotation;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {

        private async Task<ImportTopoPointsDialogResult> ShowImportTopoPointsDialogAsync(ImportTopoPointsDialogViewModel viewModel)
        {
            // The binding must receive its view model before Subscribe or Unsubscribe can be
            // called, because both go straight to Dialog.RequestClose.
            ImportTopoPointsBinding binding = new ImportTopoPointsBinding();
            binding.Dialog = viewModel;
            if (IsMobileEnvironment())
            {
                ImportTopoPointsPanel content = new ImportTopoPointsPanel
                {
                    DataContext = binding.Dialog
                };
                // Subscribe and Unsubscribe are passed as method groups, so the control dialog
                // decides when its own close handler is attached and removed. This call passes a
                // fixed size of 480 by 505.
                return await ShowControlDialogWhenVisible<ImportTopoPointsDialogResult>(StringTable.aiZ(), content, binding.Subscribe, binding.Unsubscribe, new Size(480.0, 505.0), true, true, false, false);
            }

            // The desktop branch gets the same result type from a modal window built on the same
            // view model, so callers handle both platforms alike.
            return await new ImportTopoPointsDialog(binding.Dialog).ShowDialog<ImportTopoPointsDialogResult>(DialogOwner);
        }

        private async Task<InsertRemoveCornerActionDialogResult> ShowInsertRemoveCornerActionDialog(InsertRemoveCornerActionDialogViewModel viewModel)
        {
            // This follows the same pattern as the topo import. The binder holds the view model,
            // and both the panel and the window are built from binder.ViewModel.
            InsertRemoveCornerActionDialogBinder binder = new InsertRemoveCornerActionDialogBinder();
            binder.ViewModel = viewModel;
            if (IsMobileEnvironment())
            {
                InsertRemoveCornerActionPanel content = new InsertRemoveCornerActionPanel(binder.ViewModel);
                // Unlike the other mobile calls, this one passes null instead of a size and false
                // for the first two flags.
                return await ShowControlDialogWhenVisible<InsertRemoveCornerActionDialogResult>(StringTable.aJn(), content, binder.Subscribe, binder.Unsubscribe, null, false, false, false, false);
            }

            return await new InsertRemoveCornerActionDialog(binder.ViewModel).ShowDialog<InsertRemoveCornerActionDialogResult>(DialogOwner);
        }

        private async Task<LabelAreaDialogResult> ShowLabelAreaDialogAsync(LabelAreaDialogViewModel viewModel)
        {
            LabelAreaDialogSubscriber subscriber = new LabelAreaDialogSubscriber();
            subscriber.ViewModel = viewModel;
            if (IsMobileEnvironment())
            {
                LabelAreaPanel content = new LabelAreaPanel
                {
                    DataContext = subscriber.ViewModel
                };
                return await ShowControlDialogWhenVisible<LabelAreaDialogResult>(StringTable.aJY(), content, subscriber.Subscribe, subscriber.Unsubscribe, new Size(510.0, 457.0), true, true, false, false);
            }

            return await new LabelAreaDialog(subscriber.ViewModel).ShowDialog<LabelAreaDialogResult>(DialogOwner);
        }

        private async Task<LabelBlockParcelDialogResult> ShowLabelBlockParcelDialog(LabelBlockParcelDialogViewModel viewModel)
        {
            LabelBlockParcelHandlers handlers = new LabelBlockParcelHandlers();
            handlers.ViewModel = viewModel;
            if (IsMobileEnvironment())
            {
                LabelBlockParcelDialogContent content = new LabelBlockParcelDialogContent
                {
                    DataContext = handlers.ViewModel
                };
                return await ShowControlDialogWhenVisible<LabelBlockParcelDialogResult>(StringTable.aKC(), content, handlers.Subscribe, handlers.Unsubscribe, new Size(660.0, 500.0), true, true, false, false);
            }

            return await new LabelBlockParcelDialog(handlers.ViewModel).ShowDialog<LabelBlockParcelDialogResult>(DialogOwner);
        }

        private async Task<LabelCornerNosDialogResult> ShowLabelCornerNosDialog(LabelCornerNosDialogViewModel viewModel)
        {
            LabelCornerNosDialogBinder binder = new LabelCornerNosDialogBinder();
            binder.ViewModel = viewModel;
            if (IsMobileEnvironment())
            {
                // The options are all check boxes plus OK and Close, so the generated property panel
                // serves as the dialog content.
                Control content = BuildPropertyPanel(StringTable.dPY(), binder.ViewModel);
                // The same localized string is used for the panel built just above and for the
                // dialog title.
                return await ShowControlDialogWhenVisible<LabelCornerNosDialogResult>(StringTable.dPY(), content, binder.Subscribe, binder.Unsubscribe, new Size(230.0, 360.0), true, true, false, false);
            }

            // The window builds its own property panel because the mobile panel exists only inside
            // the branch above. The 230 by 360 size matches the mobile call.
            Window window = CreateDialogWindow(StringTable.dPY(), BuildPropertyPanel(StringTable.dPY(), binder.ViewModel), 230.0, 360.0, true);
            // Window.Close with a value completes the pending ShowDialog call with that value,
            // which turns a view model close request into the dialog's result.
            Action<LabelCornerNosDialogResult> closeHandler = result => window.Close(result);
            // The handler is attached before the window is shown, so a close request raised while
            // the dialog is open reaches the window.
            binder.Subscribe(closeHandler);
            try
            {
                return await window.ShowDialog<LabelCornerNosDialogResult>(DialogOwner);
            }
            finally
            {
                // Detaching in finally means the view model stops referring to the closed window,
                // whether ShowDialog returns normally or throws.
                binder.Unsubscribe(closeHandler);
            }
        }

        private async Task<LabelDistanceOnlyDialogResult> ShowLabelDistanceOnlyDialog(LabelDistanceOnlyDialogViewModel viewModel)
        {
            LabelDistanceOnlyHandlers handlers = new LabelDistanceOnlyHandlers();
            handlers.ViewModel = viewModel;
            if (IsMobileEnvironment())
            {
                LabelDistanceOnlyDialogContent content = new LabelDistanceOnlyDialogContent(handlers.ViewModel);
                return await ShowControlDialogWhenVisible<LabelDistanceOnlyDialogResult>(StringTable.aLT(), content, handlers.Subscribe, handlers.Unsubscribe, new Size(445.0, 265.0), true, true, false, false);
            }

            // The desktop window hosts the same content; the view model's close request ends it.
            Window window = CreateDialogWindow(StringTable.aLT(), new LabelDistanceOnlyDialogContent(handlers.ViewModel), 445.0, 265.0, false);
            Action<LabelDistanceOnlyDialogResult> closeHandler = result => window.Close(result);
            // Here the handler is attached directly to the view model's RequestClose event rather
            // than through handlers.Subscribe, which this method uses only in the mobile branch.
            handlers.ViewModel.RequestClose += closeHandler;
            try
            {
                return await window.ShowDialog<LabelDistanceOnlyDialogResult>(DialogOwner);
            }
            finally
            {
                // This detaches the same delegate instance that was attached; a new lambda would
                // not match it, and the handler would stay subscribed.
                handlers.ViewModel.RequestClose -= closeHandler;
            }
        }

        private async Task<LabelParcelNoDialogResult> ShowLabelParcelNoDialog(LabelParcelNoDialogViewModel viewModel)
        {
            LabelParcelNoDialogBinder binder = new LabelParcelNoDialogBinder();
            binder.ViewModel = viewModel;
            if (IsMobileEnvironment())
            {
                LabelParcelNoPanel content = new LabelParcelNoPanel(binder.ViewModel);
                // This passes the largest fixed size of these dialogs, 596 by 784.
                return await ShowControlDialogWhenVisible<LabelParcelNoDialogResult>(StringTable.aML(), content, binder.Subscribe, binder.Unsubscribe, new Size(596.0, 784.0), true, true, false, false);
            }

            return await new LabelParcelNoDialog(binder.ViewModel).ShowDialog<LabelParcelNoDialogResult>(DialogOwner);
        }

        private sealed class ImportTopoPointsBinding
        {
            /// <summary>
            /// The null-forgiving initializer only silences the nullable warning. Subscribe or
            /// Unsubscribe on an unset binding would throw a NullReferenceException.
            /// </summary>
            public ImportTopoPointsDialogViewModel Dialog = null!;

            /// <summary>
            /// The handler takes a nullable result, so a close request may carry null, for example
            /// when the dialog is dismissed without a choice.
            /// </summary>
            internal void Subscribe(Action<ImportTopoPointsDialogResult?> handler) => Dialog.RequestClose += handler;
            internal void Unsubscribe(Action<ImportTopoPointsDialogResult?> handler) => Dialog.RequestClose -= handler;
        }
    }
}
