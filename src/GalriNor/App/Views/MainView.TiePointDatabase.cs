/*
 * Shows the reference-coordinates dialog and reduces its outcome to a plain bool. Unlike the other
 * dialogs, it branches on ShouldShowKeypad instead of IsMobileEnvironment. The in-view path hosts
 * a TiePointDatabasePanel through ShowControlDialogWhenVisible. The other path shows a
 * TiePointDatabaseDialog window through ShowModalDialogAsync. Both paths use the caller's view
 * model.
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
        private async Task<bool> ShowTiePointDatabaseDialog(TiePointDatabaseDialogViewModel dialogViewModel)
        {
            bool dialogResult;

            if (ShouldShowKeypad())
            {
                // The in-view helper returns a nullable bool, and the helper follows the view
                // model's RequestClose event through these lambdas.
                bool? result = await ShowControlDialogWhenVisible<bool>(
                    "Reference Coordinates",
                    new TiePointDatabasePanel(dialogViewModel),
                    handler => dialogViewModel.RequestClose += handler,
                    handler => dialogViewModel.RequestClose -= handler,
                    new Size(480, 586),
                    true,
                    true,
                    false,
                    false);
                // Only an explicit true counts as success. Null and false both give false.
                dialogResult = result == true;
            }
            else
            {
                var dialog = new TiePointDatabaseDialog(dialogViewModel);
                // The window path uses ShowModalDialogAsync, not ShowDialog, and its bool result
                // is returned unchanged.
                dialogResult = await ShowModalDialogAsync<bool>(dialog, DialogOwner);
            }

            return dialogResult;
        }
    }
}
