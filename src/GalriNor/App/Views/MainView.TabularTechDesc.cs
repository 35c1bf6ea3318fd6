/*
 * Shows the tabular tech-desc input dialog for a view model supplied by the caller. On mobile a
 * TabularTechDescPanel built around that view model is hosted in an in-view control dialog of 478
 * by 536. Otherwise a TabularTechDescDialog window is shown modal to DialogOwner. Either way the
 * awaited result is returned and may be null.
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
        private async Task<TabularTechDescDialogResult?> ShowTabularTechDescDialogAsync(
            TabularTechDescDialogViewModel dialogViewModel)
        {
            if (IsMobileEnvironment())
            {
                // The helper follows the view model's RequestClose event through the add and
                // remove lambdas, and the panel is given the same view-model instance.
                return await ShowControlDialog<TabularTechDescDialogResult>(
                    "1.13 Tech-Desc Input",
                    new TabularTechDescPanel(dialogViewModel),
                    handler => dialogViewModel.RequestClose += handler,
                    handler => dialogViewModel.RequestClose -= handler,
                    new Size(478, 536),
                    true,
                    true,
                    false,
                    false);
            }

            // The window is built from the same view model, so any edits the user makes there
            // remain visible to the caller afterwards.
            var dialog = new TabularTechDescDialog(dialogViewModel);

            return await dialog.ShowDialog<TabularTechDescDialogResult>(DialogOwner);
        }
    }
}
