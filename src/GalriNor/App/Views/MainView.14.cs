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
            // The binding holds the view model, and only its Subscribe and Unsubscribe methods are
            // handed to the panel host. The view model is read back through binding.Dialog on both
            // branches, so the panel and the window always receive the same instance.
            ImportTopoPointsBinding binding = new ImportTopoPointsBinding();
            binding.Dialog = viewModel;
            if (IsMobileEnvironment())
            {
                ImportTopoPointsPanel content = new ImportTopoPointsPanel
                {
                    DataContext = binding.Dialog
                };
                // The title comes from the string table. The panel requests 480 by 505 and uses
                // the same flag pattern (true, true, false, false) as the other label and import
                // panels.
                return await ShowControlDialogWhenVisible<ImportTopoPointsDialogResult>(StringTable.aiZ(), content, binding.Subscribe, binding.Unsubscribe, new Size(480.0, 505.0), true, true, false, false);
            }

            // The desktop path never calls Subscribe or Unsubscribe. Only the mobile panel host
            // receives those callbacks.
            return await new ImportTopoPointsDialog(binding.Dialog).ShowDialog<ImportTopoPointsDialogResult>(DialogOwner);
        }

        private async Task<LabelAreaDialogResult> ShowLabelAreaDialogAsync(LabelAreaDialogViewModel viewModel)
        {
            LabelAreaDialogSubscriber subscriber = new LabelAreaDialogSubscriber();
            subscriber.ViewModel15 = viewModel;
            if (IsMobileEnvironment())
            {
                // DataContext is set in the initializer, so bindings resolve as soon as the panel
                // is attached.
                LabelAreaPanel content = new LabelAreaPanel
                {
                    DataContext = subscriber.ViewModel15
                };
                return await ShowControlDialogWhenVisible<LabelAreaDialogResult>(StringTable.aJY(), content, subscriber.Subscribe, subscriber.Unsubscribe, new Size(510.0, 457.0), true, true, false, false);
            }

            return await new LabelAreaDialog(subscriber.ViewModel15).ShowDialog<LabelAreaDialogResult>(DialogOwner);
        }

        private async Task<LabelBlockParcelDialogResult> ShowLabelBlockParcelDialog(LabelBlockParcelDialogViewModel viewModel)
        {
            LabelBlockParcelHandlers handlers = new LabelBlockParcelHandlers();
            handlers.ViewModel19 = viewModel;
            if (IsMobileEnvironment())
            {
                LabelBlockParcelDialogContent content = new LabelBlockParcelDialogContent
                {
                    DataContext = handlers.ViewModel19
                };
                return await ShowControlDialogWhenVisible<LabelBlockParcelDialogResult>(StringTable.aKC(), content, handlers.Subscribe, handlers.Unsubscribe, new Size(660.0, 500.0), true, true, false, false);
            }

            return await new LabelBlockParcelDialog(handlers.ViewModel19).ShowDialog<LabelBlockParcelDialogResult>(DialogOwner);
        }

    }
}
