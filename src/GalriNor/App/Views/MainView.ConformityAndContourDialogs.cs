/*
 * Shows the conformance, conformity and contour dialogs from the main view, either as a control
 * dialog hosted inside the view or as a separate modal window. Each method first checks the
 * environment (IsMobileEnvironment, or ShouldShowKeypad for certification). On the hosted path it
 * builds a panel and passes a subscribe and an unsubscribe lambda, which connect the view model's
 * close events to the completion callback of ShowControlDialog or ShowControlDialogWhenVisible. On
 * the other path it opens a dialog window owned by DialogOwner and awaits ShowDialog. Nullable
 * results from hosted dialogs that must become a bool are turned into false with
 * GetValueOrDefault.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView
{

    /// <summary>
    /// Asks a yes/no question and returns true only when Yes is chosen.
    /// </summary>
    private async Task<bool> ShowConformanceConfirmAsync(string title, string message)
    {
        if (IsMobileEnvironment())
        {
            // Holds the host's completion callback from the subscribe lambda until the unsubscribe
            // lambda clears it. Because the buttons call it with ?.Invoke, clicks after that point
            // do nothing.
            Action<bool?>? resultCallback = null;
            var noButton = CreateDialogButton(StringTable.No(), false, 86);
            var yesButton = CreateDialogButton(StringTable.Yes(), true, 86);
            noButton.Click += (_, _) => resultCallback?.Invoke(false);
            yesButton.Click += (_, _) => resultCallback?.Invoke(true);
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
            buttonPanel.Children.Add(noButton);
            buttonPanel.Children.Add(yesButton);

            var content = new Grid
            {
                Margin = new Thickness(14),
                RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
                RowSpacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                        Classes = { StringTable.DialogMessageClass() },
                        FontSize = 13
                    }
                }
            };
            // The button panel is added after the message, and SetRow moves it into the
            // Auto-height row below the star row that holds the message.
            content.Children.Add(buttonPanel);
            Grid.SetRow(buttonPanel, 1);

            var result = await ShowControlDialogWhenVisible<bool?>(title, content,
                callback => resultCallback = callback,
                _ => resultCallback = null,
                SmallDialogSize, true, true, false, false);
            // A null result, meaning no button completed the dialog, is treated as No.
            return result.GetValueOrDefault();
        }

        var window = new Window
        {
            Title = title,
            Width = 460,
            Height = 210,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var windowNoButton = CreateDialogButton(StringTable.No(), false, 86);
        var windowYesButton = CreateDialogButton(StringTable.Yes(), true, 86);
        // Closing with a value supplies the bool that the ShowDialog call below returns.
        windowNoButton.Click += (_, _) => window.Close(false);
        windowYesButton.Click += (_, _) => window.Close(true);
        var windowButtonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        windowButtonPanel.Children.Add(windowNoButton);
        windowButtonPanel.Children.Add(windowYesButton);

        var windowContent = new Grid
        {
            Margin = new Thickness(14),
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
            RowSpacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { StringTable.DialogMessageClass() },
                    FontSize = 13
                }
            }
        };
        windowContent.Children.Add(windowButtonPanel);
        window.Content = windowContent;
        Grid.SetRow(windowButtonPanel, 1);
        // The window version builds the same message and button layout, but the buttons close the
        // window directly instead of going through a callback.
        return await window.ShowDialog<bool>(DialogOwner);
    }

    private async Task<ConformanceReportDialogResult> ShowConformanceReportDialog(ConformanceReportDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            // The handlers are kept in locals so the unsubscribe lambda removes the same delegate
            // instances that were subscribed.
            var panel = new ConformanceReportPanel(viewModel);
            Action<ConformanceReportDialogResult>? closeHandler = null;
            Action<ConformanceReportLayerPickTarget>? layerPickHandler = null;
            return await ShowControlDialog<ConformanceReportDialogResult>(StringTable.ConformanceReportWindowTitle(),
                panel,
                complete =>
                {
                    closeHandler = complete;
                    // A layer pick also completes the dialog, with a result that carries the
                    // picked target, so the panel closes when the user goes to pick a layer.
                    layerPickHandler = target => complete(new ConformanceReportDialogResult(target));
                    viewModel.RequestClose += closeHandler;
                    viewModel.RequestLayerPick += layerPickHandler;
                },
                _ =>
                {
                    // If the subscribe lambda never ran, both handlers are still null, and
                    // removing null from an event is a no-op.
                    viewModel.RequestClose -= closeHandler;
                    viewModel.RequestLayerPick -= layerPickHandler;
                },
                new Size(522, 300), true, true, false, false);
        }
        var dialog = new ConformanceReportDialog(viewModel);
        return await dialog.ShowDialog<ConformanceReportDialogResult>(DialogOwner);
    }

    private async Task<bool> ShowConformityCertificationDialog(ConformityCertificationDialogViewModel viewModel)
    {
        // Unlike the other dialogs, this one chooses the hosted panel based on ShouldShowKeypad
        // rather than IsMobileEnvironment.
        if (ShouldShowKeypad())
        {
            var panel = new ConformityCertificationSettingsPanel(viewModel);
            // The result is read as nullable. A dialog that ends without a value becomes false at
            // the return below.
            bool? result = await ShowControlDialogWhenVisible<bool>(StringTable.ConformityCertificationTitle(),
                panel,
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                new Size(640, 352), true, true, false, false);
            return result.GetValueOrDefault();
        }
        var dialog = new ConformityCertificationSettingsDialog(viewModel);
        return await dialog.ShowDialog<bool>(DialogOwner);
    }

    private async Task<ConformityDialogResult> ShowConformityDialog(ConformityDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            var panel = new ConformityPanel(viewModel);
            return await ShowControlDialog<ConformityDialogResult>(StringTable.ConformityWindowTitle(),
                panel,
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                LargeDialogSize, true, true, false, false);
        }
        var dialog = new ConformityDialog(viewModel);
        return await dialog.ShowDialog<ConformityDialogResult>(DialogOwner);
    }

    private async Task<short?> ShowContourColorDialogInOwnerAsync(ContourColorDialogViewModel viewModel, Window? owner)
    {
        if (IsMobileEnvironment())
        {
            // A null result is passed to the caller unchanged. The owner argument is not used on
            // this path.
            return await ShowControlDialogWhenVisible<short?>(StringTable.ContourColorsTitle(), new ContourColorDialogContent(viewModel),
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                new Size(455, 470), true, true, false);
        }

        var dialog = new ContourColorDialog(viewModel);
        // A caller-supplied owner takes precedence, so this dialog can open over another window
        // instead of DialogOwner.
        return await dialog.ShowDialog<short?>(owner ?? DialogOwner);
    }

    private async Task<bool> ShowContourLabelsDialogAsync(ContourLabelsDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            bool? result = await ShowControlDialogWhenVisible<bool>(StringTable.ContourLabelsTitle(), new ContourLabelsDialogContent(viewModel),
                handler => viewModel.RequestClose += handler,
                handler => viewModel.RequestClose -= handler,
                new Size(550, 460), true, true, false);
            return result.GetValueOrDefault();
        }
        var dialog = new ContourLabelsDialog(viewModel);
        return await dialog.ShowDialog<bool>(DialogOwner);
    }

    private async Task<ContourOptionsDialogResult> ShowContourOptionsDialogAsync(ContourOptionsDialogViewModel viewModel)
    {
        if (IsMobileEnvironment())
        {
            // While the hosted options dialog is open, the view model can open the labels dialog
            // through this view.
            viewModel.ShowContourLabelsDialogAsync = ShowContourLabelsDialogAsync;

            try
            {
                return await ShowControlDialog<ContourOptionsDialogResult>(StringTable.ContourImageAndFormatting(), new ContourOptionsDialogContent(viewModel),
                    handler => viewModel.RequestClose += handler,
                    handler => viewModel.RequestClose -= handler,
                    new Size(550, 640), true, true, false, false);
            }
            finally
            {
                // Runs however the options dialog ends, including on an exception. After this,
                // label requests return false without showing anything. The window path below does
                // not set or reset this delegate.
                viewModel.ShowContourLabelsDialogAsync = _ => Task.FromResult(false);
            }
        }

        var dialog = new ContourOptionsDialog(viewModel);
        return await dialog.ShowDialog<ContourOptionsDialogResult>(DialogOwner);
    }
}
