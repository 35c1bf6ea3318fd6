/*
 * Shows the dialogs for a saved report file, lot description, lot info, map data download and
 * mapping file. Each picks between an in-view control dialog, built through ShowControlDialog with
 * add and remove callbacks, and a separate modal window owned by DialogOwner. Small context
 * classes supply those callbacks; they attach the dialog's close handler to a RequestClose event,
 * or to button clicks, while the dialog is open and detach it afterwards. The saved-file method
 * differs: off mobile it shows a plain message, and on mobile it builds a four-button panel whose
 * handlers live in LotPanelContext.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;
using Size = Avalonia.Size;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Tells the user where a file was saved. Only on mobile does it offer copy, open, save-as and
    /// close actions, and all of them act on filePath.
    /// </summary>
    private async Task ShowLocalFileSavedAsync(string filePath, string message)
    {
        var context = new LotPanelContext();
        context.Owner = this;
        context.SourcePath = filePath;
        context.CopyText = message;

        // Off mobile the message and path are joined with string-table separators into one message
        // box, and no buttons are shown.
        if (!IsMobileEnvironment())
        {
            await ShowMessageAsync(StringTable.ayU(), string.Concat(StringTable.dPy(), context.CopyText, StringTable.dPZ(), context.SourcePath));
            return;
        }

        var messageText = new TextBlock { Text = context.CopyText, TextWrapping = TextWrapping.Wrap };
        messageText.Classes.Add(StringTable.FV());
        messageText.FontSize = 12d;

        var pathText = new TextBlock { Text = context.SourcePath, TextWrapping = TextWrapping.Wrap };
        pathText.Classes.Add(StringTable.FV());
        pathText.FontSize = 12d;

        var statusText = new TextBlock { Text = StringTable.dPz(), TextWrapping = TextWrapping.Wrap };
        statusText.Classes.Add(StringTable.rw());
        statusText.FontSize = 12d;
        // Kept on the context so the button handlers can write each action's outcome, such as a
        // path or an error, back into the panel.
        context.StatusText = statusText;

        // Buttons get fixed widths of 132, 142, 132 and 86; the boolean argument is true only for
        // Save As.
        context.CopyButton = CreateDialogButton(StringTable.dpA(), false, 132d);
        context.ExportButton = CreateDialogButton(StringTable.dpa(), false, 142d);
        context.SaveAsButton = CreateDialogButton(StringTable.dpB(), true, 132d);
        context.CloseButton = CreateDialogButton(StringTable.aB(), false, 86d);

        // Labels sit in the auto-width column 0 and values in the star column 1, so a long path
        // wraps instead of widening the dialog.
        var infoGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 10d,
            RowSpacing = 8d
        };
        var messageLabel = new TextBlock { Text = StringTable.dpb() };
        messageLabel.Classes.Add(StringTable.rw());
        infoGrid.Children.Add(messageLabel);
        infoGrid.Children.Add(messageText);
        var pathLabel = new TextBlock { Text = StringTable.dpC() };
        pathLabel.Classes.Add(StringTable.rw());
        infoGrid.Children.Add(pathLabel);
        infoGrid.Children.Add(pathText);
        Grid.SetColumn(messageText, 1);
        // Children[2] is pathLabel, the third child added. It moves to row 1 and stays in column
        // 0, while messageLabel keeps row 0, column 0 by default.
        Grid.SetRow(infoGrid.Children[2], 1);
        Grid.SetRow(pathText, 1);
        Grid.SetColumn(pathText, 1);

        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal };
        buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
        buttonPanel.Spacing = 8d;
        buttonPanel.Children.Add(context.CopyButton);
        buttonPanel.Children.Add(context.ExportButton);
        buttonPanel.Children.Add(context.SaveAsButton);
        buttonPanel.Children.Add(context.CloseButton);

        var layout = new Grid();
        layout.Margin = new Thickness(16d);
        // The star row takes the spare height for the content, which keeps the auto-height button
        // row pinned to the bottom.
        layout.RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) };
        layout.RowSpacing = 12d;
        var content = new StackPanel { Spacing = 12d };
        content.Children.Add(infoGrid);
        content.Children.Add(context.StatusText);
        layout.Children.Add(content);
        layout.Children.Add(buttonPanel);
        Grid.SetRow(buttonPanel, 1);

        // The handlers stay empty until ShowControlDialog calls SubscribeButtons, which creates
        // and attaches them.
        context.CopyClickHandler = null;
        context.ExportClickHandler = null;
        context.SaveAsClickHandler = null;
        context.CloseButtonHandler = null;

        // The result is discarded; the Close handler ends the dialog with null, and no other
        // outcome is read.
        await ShowControlDialog<object>(StringTable.ayU(), layout, context.SubscribeButtons, context.UnsubscribeButtons, null, false, false, false, false);
    }

    /// <summary>
    /// On mobile the panel is hosted in-view at 728×578, and the view model's RequestClose supplies
    /// the result; elsewhere a modal window returns it.
    /// </summary>
    private async Task<LotDescriptionDialogResult> ShowLotDescriptionDialogAsync(LotDescriptionDialogViewModel viewModel)
    {
        var context = new LotDescriptionContext();
        context.ViewModel = viewModel;
        if (IsMobileEnvironment())
        {
            var panel = new LotDescriptionPanel(context.ViewModel);
            return await ShowControlDialog<LotDescriptionDialogResult>(StringTable.aPS(), panel, context.AddRequestCloseHandler, context.RemoveRequestCloseHandler, new Size(728d, 578d), true, true, false, false);
        }

        return await new LotDescriptionDialog(context.ViewModel).ShowDialog<LotDescriptionDialogResult>(DialogOwner);
    }

    private async Task<LotInfoDialogResult> ShowLotInfoDialogAsync(LotInfoDialogViewModel viewModel)
    {
        var context = new LotInfoContext();
        context.ViewModel = viewModel;
        if (IsMobileEnvironment())
        {
            var panel = new LotInfoPanel(context.ViewModel);
            return await ShowControlDialog<LotInfoDialogResult>(StringTable.vT(), panel, context.AddRequestCloseHandler, context.RemoveRequestCloseHandler, new Size(501d, 499d), true, true, false, false);
        }

        return await new LotInfoDialog(context.ViewModel).ShowDialog<LotInfoDialogResult>(DialogOwner);
    }

    private async Task<MapDataDownloadDialogResult> ShowMapDataDownloadDialogAsync(MapDataDownloadDialogViewModel viewModel)
    {
        // This check uses ShouldShowKeypad, not IsMobileEnvironment. The virtual keypad is hidden
        // and its toggle refreshed first, so the keypad does not overlap the 1060×713 panel.
        if (ShouldShowKeypad())
        {
            var binding = new MapDataDownloadBinding();
            virtualKeypad.Hide();
            UpdateKeypadToggle();
            binding.Panel = new MapDataDownloadPanel(viewModel);
            // RequestClose is raised by the panel here, not by the view model, so the binding
            // holds the panel in order to subscribe to it.
            return await ShowControlDialogWhenVisible<MapDataDownloadDialogResult>(StringTable.avZ(), binding.Panel, binding.Subscribe, binding.Unsubscribe, new Size(1060d, 713d), true, true, false, false);
        }

        return await new MapDataDownloadDialog(viewModel).ShowDialog<MapDataDownloadDialogResult>(DialogOwner);
    }

    private async Task<bool> ShowMappingFileDialog(MappingFileDialogViewModel viewModel)
    {
        var context = new MappingFileContext();
        context.Dialog = viewModel;
        if (IsMobileEnvironment())
        {
            // A null result, when the dialog closes without a value, becomes false through
            // GetValueOrDefault.
            bool? result = await ShowControlDialog<bool>(StringTable.BDi(), new MappingFileDialogContent(context.Dialog), context.AddCloseHandler, context.RemoveCloseHandler, new Size(800d, 566d), true, true, false, false);
            return result.GetValueOrDefault();
        }

        return await new MappingFileDialog(context.Dialog).ShowDialog<bool>(DialogOwner);
    }

    /// <summary>
    /// State of the saved-file panel: the file, its message and the four buttons. The buttons
    /// are wired while the panel is shown and unwired when it closes.
    /// </summary>
    private sealed class LotPanelContext
    {
        /// <summary>
        /// Used for clipboard access and for the save-path picker inside the handlers.
        /// </summary>
        public MainView Owner = null!;
        public string SourcePath = string.Empty;
        public string CopyText = string.Empty;
        public TextBlock StatusText = null!;
        public Button CopyButton = null!;
        public Button ExportButton = null!;
        public Button SaveAsButton = null!;
        public Button CloseButton = null!;
        /// <summary>
        /// The delegates are stored so UnsubscribeButtons can remove exactly the instances that
        /// were added.
        /// </summary>
        public EventHandler<Avalonia.Interactivity.RoutedEventArgs>? CopyClickHandler;
        public EventHandler<Avalonia.Interactivity.RoutedEventArgs>? ExportClickHandler;
        public EventHandler<Avalonia.Interactivity.RoutedEventArgs>? SaveAsClickHandler;
        public EventHandler<Avalonia.Interactivity.RoutedEventArgs>? CloseButtonHandler;

        internal void SubscribeButtons(Action<object> close)
        {
            // Copy puts the file's path on the clipboard.
            CopyClickHandler = async (_, _) =>
            {
                await Owner.CopyTextToClipboardAsync(SourcePath);
                // Shows the copied path as confirmation.
                StatusText.Text = SourcePath;
            };
            // Export hands the file to the platform's default app.
            ExportClickHandler = async (_, _) =>
            {
                var result = await global::Workflows.FileOpenerService.Current.OpenFileAsync(SourcePath);
                // Whatever message the opener service returns, success or failure, replaces the
                // status text.
                StatusText.Text = result.Message;
            };
            // Save As copies the file to a path the user picks.
            SaveAsClickHandler = async (_, _) =>
            {
                var target = await Owner.PickReportSavePathAsync(System.IO.Path.GetFileName(SourcePath));
                // A cancelled picker gives a null or blank path, and the handler then ends with no
                // copy and no status change.
                if (string.IsNullOrWhiteSpace(target))
                {
                    return;
                }

                try
                {
                    // Passing true overwrites an existing file at the target instead of throwing.
                    System.IO.File.Copy(SourcePath, target, true);
                    StatusText.Text = target;
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    // Only I/O and access errors are caught and shown as status text; other
                    // exception types are not handled here.
                    StatusText.Text = ex.Message;
                }
            };
            // Closes the dialog with a null result.
            CloseButtonHandler = (_, _) => close(null!);
            CopyButton.Click += CopyClickHandler;
            ExportButton.Click += ExportClickHandler;
            SaveAsButton.Click += SaveAsClickHandler;
            CloseButton.Click += CloseButtonHandler;
        }

        /// <summary>
        /// Detaches the four handlers and clears the fields, so the buttons no longer reference the
        /// closures that capture the owner and status block.
        /// </summary>
        internal void UnsubscribeButtons(Action<object> close)
        {
            CopyButton.Click -= CopyClickHandler;
            ExportButton.Click -= ExportClickHandler;
            SaveAsButton.Click -= SaveAsClickHandler;
            CloseButton.Click -= CloseButtonHandler;
            CopyClickHandler = null;
            ExportClickHandler = null;
            SaveAsClickHandler = null;
            CloseButtonHandler = null;
        }
    }

    /// <summary>
    /// Adapts the view model's RequestClose event to the add and remove callbacks that
    /// ShowControlDialog expects.
    /// </summary>
    private sealed class LotDescriptionContext
    {
        public LotDescriptionDialogViewModel ViewModel = null!;

        internal void AddRequestCloseHandler(Action<LotDescriptionDialogResult> handler) => ViewModel.RequestClose += handler;
        internal void RemoveRequestCloseHandler(Action<LotDescriptionDialogResult> handler) => ViewModel.RequestClose -= handler;
    }

    /// <summary>
    /// Same as LotDescriptionContext, except that the close handler accepts a nullable
    /// LotInfoDialogResult.
    /// </summary>
    private sealed class LotInfoContext
    {
        public LotInfoDialogViewModel ViewModel = null!;

        internal void AddRequestCloseHandler(Action<LotInfoDialogResult?> handler) => ViewModel.RequestClose += handler;
        internal void RemoveRequestCloseHandler(Action<LotInfoDialogResult?> handler) => ViewModel.RequestClose -= handler;
    }

    /// <summary>
    /// Wraps the panel, because for map data download the close request comes from the panel
    /// itself.
    /// </summary>
    private sealed class MapDataDownloadBinding
    {
        public MapDataDownloadPanel Panel = null!;

        internal void Subscribe(Action<MapDataDownloadDialogResult> handler) => Panel.RequestClose += handler;
        internal void Unsubscribe(Action<MapDataDownloadDialogResult> handler) => Panel.RequestClose -= handler;
    }

    /// <summary>
    /// The handler receives a bool, the result the mapping dialog reports on close.
    /// </summary>
    private sealed class MappingFileContext
    {
        public MappingFileDialogViewModel Dialog = null!;

        internal void AddCloseHandler(Action<bool> handler) => Dialog.RequestClose += handler;
        internal void RemoveCloseHandler(Action<bool> handler) => Dialog.RequestClose -= handler;
    }
}
