/*
 * Shows the table claimant dialog for a view model supplied by the caller. On mobile it wraps the
 * view model in TableClaimantDialogContent and hosts that in an in-view control dialog of 340 by
 * 420. Everywhere else it opens a TableClaimantDialog window that is modal to DialogOwner. Both
 * paths return the typed result, which may be null.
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
        private async Task<TableClaimantDialogResult?> ShowTableClaimantDialog(
            TableClaimantDialogViewModel dialogViewModel)
        {
            if (IsMobileEnvironment())
            {
                // The content takes the same view model as its DataContext, so its bindings act
                // directly on the caller's instance.
                var dialogContent = new TableClaimantDialogContent { DataContext = dialogViewModel };
                // The helper subscribes to the view model's RequestClose event through the first
                // lambda and unsubscribes through the second.
                return await ShowControlDialog<TableClaimantDialogResult>(
                    "Table Claimant",
                    dialogContent,
                    handler => dialogViewModel.RequestClose += handler,
                    handler => dialogViewModel.RequestClose -= handler,
                    new Size(340, 420),
                    true,
                    true,
                    false,
                    false);
            }

            return await new TableClaimantDialog(dialogViewModel).ShowDialog<TableClaimantDialogResult>(DialogOwner);
        }
    }
}
