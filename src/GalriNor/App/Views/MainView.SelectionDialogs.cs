/*
 * Opens two selection dialogs, one for choosing a text style and one for generating points from
 * text. Each method checks IsMobileEnvironment. On mobile it hosts the content inside the view
 * through a control-dialog helper; otherwise it opens a dedicated dialog window that is modal to
 * DialogOwner. Both paths use the same view model. The in-view helper receives lambdas that
 * subscribe to and unsubscribe from the view model's RequestClose event, and the awaited result
 * may be null.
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
using System.Linq;
using System.Collections.Generic;
using Avalonia.Input;
using ACadSharp.Entities;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl
    {
        private async Task<TextStyleDialogResult?> ShowTextStyleDialogAsync(
            IEnumerable<CadTextStyle> styles,
            string selectedStyleName)
        {
            // The view model is built before the branch so that the mobile content and the desktop
            // window share the same instance and state. Its third constructor argument is passed
            // as null.
            var dialogViewModel = new TextStyleDialogViewModel(styles, selectedStyleName, null);

            if (IsMobileEnvironment())
            {
                // This path uses ShowControlDialogWhenVisible, unlike the points dialog below, and
                // gives a fixed 760 by 500 size.
                return await ShowControlDialogWhenVisible<TextStyleDialogResult>(
                    "Text Style",
                    new TextStyleDialogContent { DataContext = dialogViewModel },
                    handler => dialogViewModel.RequestClose += handler,
                    handler => dialogViewModel.RequestClose -= handler,
                    new Size(760, 500),
                    true,
                    true,
                    false,
                    false);
            }

            return await new TextStyleDialog(dialogViewModel)
                .ShowDialog<TextStyleDialogResult>(DialogOwner);
        }

        /// <summary>
        /// The caller builds and owns the view model, so the caller can read any state left on it
        /// after the dialog closes.
        /// </summary>
        private async Task<TextToPointsDialogResult?> ShowTextToPointsDialog(
            TextToPointsDialogViewModel dialogViewModel)
        {
            if (IsMobileEnvironment())
            {
                // This call has no dedicated content control. It uses a generic property panel for
                // the view model, passes no size, and sets every flag to false.
                return await ShowControlDialog<TextToPointsDialogResult>(
                    "Points from Text",
                    BuildPropertyPanel("Points from Text", dialogViewModel),
                    handler => dialogViewModel.RequestClose += handler,
                    handler => dialogViewModel.RequestClose -= handler,
                    null,
                    false,
                    false,
                    false,
                    false);
            }

            return await new TextToPointsDialog(dialogViewModel).ShowDialog<TextToPointsDialogResult>(DialogOwner);
        }
    }
}
