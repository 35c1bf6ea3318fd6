/*
 * Shows the tech-desc-along-the-boundary dialog for a view model supplied by the caller. On mobile
 * a TechDescBoundaryPanel around that view model is shown in an in-view control dialog of 501 by
 * 572. Otherwise a TechDescBoundaryDialog window opens modal to DialogOwner. The typed result is
 * returned from either path and may be null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Models;
using GalriNor.App.CAD.Services;
using GalriNor.App.Services.Shell;
using GalriNor.App.Services.UI;
using GalriNor.App.ViewModels;
using System.Text.Json;
using Avalonia.Input;
using ACadSharp.Entities;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        private async Task<TechDescBoundaryDialogResult?> ShowTechDescBoundaryDialogAsync(
            TechDescBoundaryDialogViewModel dialogViewModel)
        {
            if (IsMobileEnvironment())
            {
                // The helper subscribes to and unsubscribes from the view model's RequestClose
                // event through these lambdas, and the panel wraps the same instance.
                return await ShowControlDialog<TechDescBoundaryDialogResult>(
                    "1.14 Tech-Desc Along the Boundary",
                    new TechDescBoundaryPanel(dialogViewModel),
                    handler => dialogViewModel.RequestClose += handler,
                    handler => dialogViewModel.RequestClose -= handler,
                    new Size(501, 572),
                    true,
                    true,
                    false,
                    false);
            }

            // The window shares the caller's view model, so state changed in the dialog stays on
            // that object.
            var dialog = new TechDescBoundaryDialog(dialogViewModel);

            return await dialog.ShowDialog<TechDescBoundaryDialogResult>(DialogOwner);
        }
    }
}
