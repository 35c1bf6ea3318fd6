/*
 * Shows this view's modal dialogs in one of two ways. On the mobile or keypad path, each dialog's
 * content is built as a control and handed to ShowControlDialog or ShowControlDialogWhenVisible
 * together with a subscribe/unsubscribe pair; otherwise a separate Window is opened modally over
 * DialogOwner. The nested helper classes supply those pairs: each stores the host's callback and
 * wires it to a button click, a view model's RequestClose event or a panel's RequestClose event,
 * so that the signal reaches the host. Their fields start as null placeholders and are set right
 * after construction, before any pair is passed on.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    private async Task ShowMessageAsync(
        string title,
        string messageText)
    {
        // The title match ignores case and only picks the desktop window size below; the mobile
        // branch never reads it.
        bool isQuestion = string.Equals(title, StringTable.QuestionTitle(), StringComparison.OrdinalIgnoreCase);

        if (IsMobileEnvironment())
        {
            ButtonClickRelay relay = new ButtonClickRelay();

            TextBlock messageTextBlock = new TextBlock
            {
                Text = messageText,
                TextWrapping = TextWrapping.Wrap
            };
            messageTextBlock.Classes.Add(StringTable.MessageTextClass());
            messageTextBlock.FontSize = 13;

            // The relay's Button has to be set before the host calls relay.Subscribe, because
            // Subscribe attaches directly to it.
            relay.Button = CreateDialogButton(StringTable.Close(), true, 86);

            ScrollViewer messageScrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 120,
                Content = messageTextBlock
            };

            Grid panel = new Grid
            {
                Margin = new Thickness(16),
                MinWidth = 420,
                MinHeight = 190,
                RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
                RowSpacing = 14
            };
            panel.Children.Add(messageScrollViewer);
            panel.Children.Add(relay.Button);

            Grid.SetRow(relay.Button, 1);
            relay.Button.HorizontalAlignment = HorizontalAlignment.Right;
            relay.ClickHandler = null;

            // The object result is awaited and discarded; a click makes the relay hand null to the
            // host's callback.
            await ShowControlDialogWhenVisible<object>(
                title,
                panel,
                relay.Subscribe,
                relay.Unsubscribe,
                new Size(520, 260),
                true,
                true,
                false,
                false);
            return;
        }

        // The handler keeps the window it closes; its Window is assigned right after the window is
        // built, before the button can be clicked.
        WindowCloseHandler closeHandler = new WindowCloseHandler();
        Window dialog = new Window
        {
            Title = title,
            Width = isQuestion ? 300 : 480,
            Height = isQuestion ? 165 : 210,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        closeHandler.Window = dialog;

        TextBlock dialogTextBlock = new TextBlock
        {
            Text = messageText,
            TextWrapping = TextWrapping.Wrap
        };
        dialogTextBlock.Classes.Add(StringTable.MessageTextClass());
        dialogTextBlock.FontSize = 13;

        Button closeButton = CreateDialogButton(StringTable.Close(), true, 86);
        closeButton.Click += closeHandler.OnClick;

        Grid dialogPanel = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        dialogPanel.Children.Add(dialogTextBlock);
        dialogPanel.Children.Add(closeButton);
        closeHandler.Window.Content = dialogPanel;

        Grid.SetRow(closeButton, 1);
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;

        // The await finishes once the window closes, for example through the Close button's
        // handler.
        await closeHandler.Window.ShowDialog(DialogOwner);
    }

    private async Task<ModifyBoundaryVertexModeDialogResult> ShowModifyBoundaryVertexModeDialog(ModifyBoundaryVertexModeDialogViewModel model)
    {
        // Only the mobile path uses the binder's Subscribe and Unsubscribe; the desktop path reads
        // just binder.ViewModel from it.
        ModifyBoundaryVertexModeDialogBinder binder = new ModifyBoundaryVertexModeDialogBinder();
        binder.ViewModel = model;
        if (IsMobileEnvironment())
        {
            ModifyBoundaryVertexModePanel modifyBoundaryVertexModePanel = new ModifyBoundaryVertexModePanel(binder.ViewModel);
            // Unlike the message and migrate dialogs, this one goes through ShowControlDialog
            // rather than the WhenVisible variant.
            ModifyBoundaryVertexModeDialogResult result =
                await ShowControlDialog<ModifyBoundaryVertexModeDialogResult>(
                    StringTable.ModifyBoundaryVertexModeTitle(),
                    modifyBoundaryVertexModePanel,
                    binder.Subscribe,
                    binder.Unsubscribe,
                    new Size(252, 174),
                    true,
                    true,
                    false,
                    false);
            return result;
        }

        ModifyBoundaryVertexModeDialog dialog = new ModifyBoundaryVertexModeDialog(binder.ViewModel);

        // The typed ShowDialog yields whatever result the dialog window closes with.
        ModifyBoundaryVertexModeDialogResult standaloneResult =
            await dialog.ShowDialog<ModifyBoundaryVertexModeDialogResult>(DialogOwner);
        return standaloneResult;
    }

    private async Task ShowMoreSettingsLauncherDialog(MoreSettingsLauncherDialogViewModel model)
    {
        MoreSettingsLauncherEvents events = new MoreSettingsLauncherEvents();
        events.Dialog = model;
        // This branch depends on ShouldShowKeypad rather than IsMobileEnvironment.
        if (ShouldShowKeypad())
        {
            MoreSettingsLauncherPanel moreSettingsLauncherPanel = new MoreSettingsLauncherPanel(events.Dialog);
            events.CloseRelay = null;
            // The host gets the launcher's close pair, so the view model's RequestClose ends the
            // dialog; the object result is discarded.
            await ShowControlDialog<object>(
                StringTable.MoreSettingsTitle(),
                moreSettingsLauncherPanel,
                events.AddCloseHandler,
                events.RemoveCloseHandler,
                new Size(420, 445),
                true,
                true,
                false,
                false);
            return;
        }

        MoreSettingsLauncherDialog dialog = new MoreSettingsLauncherDialog(events.Dialog);
        // The untyped ShowDialog only waits for the window to close.
        await dialog.ShowDialog(DialogOwner);
    }

    private async Task<MigrateToSeltaNoDialogResult>
        ShowMigrateToSeltaNoDialog(MigrateToSeltaNoDialogViewModel model)
    {
        if (ShouldShowKeypad())
        {
            // Panel is set before the binding's Subscribe can run, since Subscribe hooks the
            // panel's event.
            MigrateToSeltaNoBinding binding = new MigrateToSeltaNoBinding();
            binding.Panel = new MigrateToSeltaNoPanel(model);
            MigrateToSeltaNoDialogResult result =
                await ShowControlDialogWhenVisible<MigrateToSeltaNoDialogResult>(
                    StringTable.MigrateToSeltaNoTitle(),
                    binding.Panel,
                    binding.Subscribe,
                    binding.Unsubscribe,
                    new Size(459, 362),
                    true,
                    true,
                    false,
                    false);
            return result;
        }

        // The desktop path builds a window from the same view model instead of a panel.
        MigrateToSeltaNoDialog dialog = new MigrateToSeltaNoDialog(model);
        MigrateToSeltaNoDialogResult standaloneResult =
            await dialog.ShowDialog<MigrateToSeltaNoDialogResult>(DialogOwner);
        return standaloneResult;
    }

    /// <summary>
    /// Relays the message panel's close button to the dialog host's close handler.
    /// </summary>
    private sealed class ButtonClickRelay
    {
        public Button Button = null!;
        public Action<object>? ClickHandler;

        /// <summary>
        /// The callback is stored before the click is hooked, so OnClick always finds it in place.
        /// </summary>
        internal void Subscribe(Action<object> handler)
        {
            ClickHandler = handler;
            Button.Click += OnClick;
        }

        /// <summary>
        /// The argument is ignored: the relay removes its own OnClick and clears the stored
        /// callback, so later clicks reach nothing.
        /// </summary>
        internal void Unsubscribe(Action<object> handler)
        {
            Button.Click -= OnClick;
            ClickHandler = null;
        }

        private void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Passing null means the host's callback receives null as the dialog's result.
            ClickHandler?.Invoke(null!);
        }
    }

    /// <summary>
    /// Closes the desktop message window from its Close button; Window must be assigned before the
    /// first click.
    /// </summary>
    private sealed class WindowCloseHandler
    {
        public Window Window = null!;

        internal void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Window.Close();
        }
    }

    /// <summary>
    /// Passes the launcher view model's close request on to the dialog host's close handler.
    /// </summary>
    private sealed class MoreSettingsLauncherEvents
    {
        public MoreSettingsLauncherDialogViewModel Dialog = null!;
        public Action<object>? CloseRelay;

        /// <summary>
        /// Stores the host's callback, then listens for the view model's close request.
        /// </summary>
        internal void AddCloseHandler(Action<object> handler)
        {
            CloseRelay = handler;
            Dialog.RequestClose += OnRequestClose;
        }

        /// <summary>
        /// Ignores its argument, unhooks the instance handler and drops the stored callback.
        /// </summary>
        internal void RemoveCloseHandler(Action<object> handler)
        {
            Dialog.RequestClose -= OnRequestClose;
            CloseRelay = null;
        }

        private void OnRequestClose()
        {
            // A close request with no stored callback is ignored; otherwise the host gets null as
            // the result.
            CloseRelay?.Invoke(null!);
        }
    }

    private sealed class MigrateToSeltaNoBinding
    {
        public MigrateToSeltaNoPanel Panel = null!;

        /// <summary>
        /// The host's handler is attached straight to the panel's event, so whatever result the
        /// panel raises RequestClose with becomes the dialog result.
        /// </summary>
        internal void Subscribe(Action<MigrateToSeltaNoDialogResult> handler)
        {
            Panel.RequestClose += handler;
        }

        internal void Unsubscribe(Action<MigrateToSeltaNoDialogResult> handler)
        {
            Panel.RequestClose -= handler;
        }
    }
}
