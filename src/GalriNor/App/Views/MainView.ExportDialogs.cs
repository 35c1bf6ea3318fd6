/*
 * Shows the export-related prompts of the main view, and each method picks one of two hosts at run
 * time: a control dialog hosted inside the view, or a separate modal window owned by DialogOwner.
 * Small nested binding and context classes hold the panel or view model, so the hosted path can be
 * handed method-group delegates that attach and detach a handler on its close event. The
 * post-export setout prompt is built entirely in code: a message, a file and folder grid, and four
 * buttons. Its buttons store the chosen action in a shared binding, which the desktop path reads
 * once the window closes and the hosted path receives through OnComplete.
 */
using System.IO;
using System.Threading.Tasks;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Localization;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// On mobile the Export2Cad panel is hosted at 900 by 430 and closes through its RequestClose
    /// event; elsewhere an Export2CadDialog is shown modally. Both get the same save-path picker
    /// delegate.
    /// </summary>
    private async Task<Export2CadDialogResult> ShowExport2CadDialogAsync(Export2CadDialogViewModel dialogViewModel)
    {
        if (IsMobileEnvironment())
        {
            Export2CadContext context = new Export2CadContext();
            // The folder picker is passed in as a delegate, so the panel uses this view's
            // PickPdfSavePathAsync to choose the output folder.
            context.Panel = new Export2CadPanel(dialogViewModel, PickPdfSavePathAsync);
            // The context's add and remove methods let ShowControlDialog attach to and detach from
            // the panel's RequestClose without holding the panel itself.
            return await ShowControlDialog<Export2CadDialogResult>(StringTable.UG(), context.Panel, context.AddRequestCloseHandler, context.RemoveRequestCloseHandler, new Size(900.0, 430.0), true, true, false, false);
        }
        Export2CadDialog export2CadDialog = new Export2CadDialog(dialogViewModel, PickPdfSavePathAsync);
        return await export2CadDialog.ShowDialog<Export2CadDialogResult>(DialogOwner);
    }

    /// <summary>
    /// Mobile handles the request directly through ShowExportCompletionPanelAsync, with no dialog owner;
    /// desktop hands it to exportCompletionDialogs with DialogOwner.
    /// </summary>
    private async Task ShowExportCompletionDialogAsync(ExportCompletionOptions request)
    {
        if (IsMobileEnvironment())
        {
            await ShowExportCompletionPanelAsync(request);
            return;
        }
        await exportCompletionDialogs.ShowCompletionDialogAsync(DialogOwner, request);
    }

    /// <summary>
    /// Returns the action the user picks after a setout export. None is the result when no button
    /// is pressed before the desktop window closes.
    /// </summary>
    private async Task<ExportSetoutPointsPostExportAction> ShowExportSetoutPostExportAsync(ExportSetoutPointsPostExportRequest request)
    {
        ExportSetoutPostExportBinding binding = new ExportSetoutPostExportBinding();
        binding.View = this;
        // Set to None up front so closing the desktop window by its frame, without a button, still
        // yields a defined action at the final return.
        binding.PostExportAction = ExportSetoutPointsPostExportAction.None;
        Window window;
        if (!IsMobileEnvironment())
        {
            window = new Window
            {
                Title = StringTable.dPR(),
                Width = 540.0,
                Height = 278.0,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
        }
        else
        {
            // No window on mobile, so Choose's null-conditional Close does nothing there and the
            // result travels only through OnComplete.
            window = null;
        }
        binding.Window = window;
        // Only Range mode adds a segment to the message. For example, StartPoint 5 and EndPoint 12
        // place "5" and "12" between the table strings; every other mode adds nothing.
        string value = ((request.Mode != ExportSetoutPointsMode.Range) ? string.Empty : (StringTable.dPr() + request.StartPoint + StringTable.BBk() + request.EndPoint + StringTable.Bbb()));
        // GetFileName works on the raw path, so this line needs no guard. A blank path shows the
        // placeholder string instead.
        string text = (string.IsNullOrWhiteSpace(request.OutputFilePath) ? StringTable.cGi() : Path.GetFileName(request.OutputFilePath));
        string value2 = string.Empty;
        try
        {
            // GetFullPath can throw on malformed paths, hence the catch. GetDirectoryName returns
            // null for a root path, which the ?? turns into the same placeholder.
            value2 = (string.IsNullOrWhiteSpace(request.OutputFilePath) ? StringTable.cGi() : (Path.GetDirectoryName(Path.GetFullPath(request.OutputFilePath)) ?? StringTable.cGi()));
        }
        catch
        {
            value2 = StringTable.cGi();
        }
        TextBlock textBlock = new TextBlock
        {
            Text = StringTable.dPS() + value + StringTable.aRH(),
            TextWrapping = TextWrapping.Wrap
        };
        textBlock.Classes.Add(StringTable.FV());
        textBlock.FontSize = 13.0;
        textBlock.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
        // Kept under a second name so it can be added as the first row of the outer grid.
        TextBlock child = textBlock;
        // A two-by-two grid: labels go in the auto-width column, and values go in the star column
        // and wrap.
        Grid grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 10.0,
            RowSpacing = 7.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 14.0)
        };
        TextBlock fileLabel = new TextBlock
        {
            Text = StringTable.aIV()
        };
        fileLabel.Classes.Add(StringTable.rw());
        grid.Children.Add(fileLabel);
        grid.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = StringTable.dH()
        });
        TextBlock folderLabel = new TextBlock
        {
            Text = StringTable.BoK()
        };
        folderLabel.Classes.Add(StringTable.rw());
        grid.Children.Add(folderLabel);
        grid.Children.Add(new TextBlock
        {
            Text = value2,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = StringTable.dH()
        });
        // These index-based placements depend on the add order above: 0 file label, 1 file name, 2
        // folder label, 3 folder path. Inserting or reordering a child shifts which element lands
        // in which cell.
        Grid.SetColumn(grid.Children[1], 1);
        Grid.SetRow(grid.Children[2], 1);
        Grid.SetRow(grid.Children[3], 1);
        Grid.SetColumn(grid.Children[3], 1);
        // Widths 96, 108, 126 and 78 are set per button; only the third passes true for the flag.
        Button button = CreateDialogButton(StringTable.Bol(), false, 96.0);
        Button button2 = CreateDialogButton(StringTable.LY(), false, 108.0);
        Button button3 = CreateDialogButton(StringTable.dPs(), true, 126.0);
        Button button4 = CreateDialogButton(StringTable.aB(), false, 78.0);
        binding.OnComplete = null;
        // Button order maps to actions: first OpenFile, second OpenContainingDirectory, third
        // SendBluetooth, fourth None.
        button.Click += binding.OnOptionOneClicked;
        button2.Click += binding.OnOptionTwoClicked;
        button3.Click += binding.OnOptionThreeClicked;
        button4.Click += binding.OnOptionFourClicked;
        StackPanel stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 6.0
        };
        stackPanel.Children.Add(button);
        stackPanel.Children.Add(button2);
        stackPanel.Children.Add(button3);
        stackPanel.Children.Add(button4);
        Grid grid3 = new Grid
        {
            Margin = new Thickness(18.0),
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };
        grid3.Children.Add(child);
        grid3.Children.Add(grid);
        grid3.Children.Add(stackPanel);
        // The message stays in row 0 by default, the info grid goes to row 1 and the buttons to
        // row 2.
        Grid.SetRow(grid, 1);
        Grid.SetRow(stackPanel, 2);
        if (IsMobileEnvironment())
        {
            // The hosted path passes no size and all flags false, and waits on OnComplete through
            // Subscribe and Unsubscribe.
            return await ShowControlDialog<ExportSetoutPointsPostExportAction>(StringTable.dPR(), grid3, binding.Subscribe, binding.Unsubscribe, null, false, false, false, false);
        }
        binding.Window.Content = grid3;
        // The await returns once the window closes, either through Choose or by the user;
        // PostExportAction then holds the recorded choice.
        await binding.Window.ShowDialog(DialogOwner);
        return binding.PostExportAction;
    }

    /// <summary>
    /// Both paths are driven by the view model: hosted at 660 by 300 on mobile, where its
    /// RequestClose ends the control dialog, or as a modal window elsewhere.
    /// </summary>
    private async Task<ExportSetoutPointsDialogResult> ShowExportSetoutPointsDialogAsync(ExportSetoutPointsDialogViewModel dialogViewModel)
    {
        ExportSetoutPointsBinding binding = new ExportSetoutPointsBinding();
        binding.Dialog = dialogViewModel;
        if (IsMobileEnvironment())
        {
            ExportSetoutPointsPanel panel = new ExportSetoutPointsPanel(binding.Dialog);
            return await ShowControlDialog<ExportSetoutPointsDialogResult>(StringTable.dPT(), panel, binding.Subscribe, binding.Unsubscribe, new Size(660.0, 300.0), true, true, false, false);
        }
        ExportSetoutPointsDialog exportSetoutPointsDialog = new ExportSetoutPointsDialog(binding.Dialog);
        return await exportSetoutPointsDialog.ShowDialog<ExportSetoutPointsDialogResult>(DialogOwner);
    }

    /// <summary>
    /// On mobile the KML panel is hosted at 920 by 492 and closes through the panel's own
    /// RequestClose; elsewhere an ExportToKmlDialog is shown modally.
    /// </summary>
    private async Task<ExportToKmlDialogResult> ShowExportToKmlDialogAsync(ExportToKmlDialogViewModel dialogViewModel)
    {
        if (IsMobileEnvironment())
        {
            ExportToKmlBinding binding = new ExportToKmlBinding();
            binding.Panel = new ExportToKmlPanel(dialogViewModel, StringTable.ug());
            return await ShowControlDialog<ExportToKmlDialogResult>(StringTable.uh(), binding.Panel, binding.Subscribe, binding.Unsubscribe, new Size(920.0, 492.0), true, true, false, false);
        }
        ExportToKmlDialog exportToKmlDialog = new ExportToKmlDialog(dialogViewModel);
        return await exportToKmlDialog.ShowDialog<ExportToKmlDialogResult>(DialogOwner);
    }

    /// <summary>
    /// Unlike its siblings, this method branches on ShouldShowKeypad rather than
    /// IsMobileEnvironment and uses ShowControlDialogWhenVisible. The bool result comes from the
    /// view model's RequestClose or from the dialog.
    /// </summary>
    private async Task<bool> ShowFieldNotesCoverDialog(FieldNotesCoverDialogViewModel dialogViewModel)
    {
        FieldNotesCoverContext context = new FieldNotesCoverContext();
        context.Dialog = dialogViewModel;
        if (ShouldShowKeypad())
        {
            FieldNotesCoverPanel panel = new FieldNotesCoverPanel(context.Dialog);
            return await ShowControlDialogWhenVisible<bool>(StringTable.VK(), panel, context.AddCloseHandler, context.RemoveCloseHandler, new Size(480.0, 235.0), true, true, false, false);
        }
        FieldNotesCoverDialog fieldNotesCoverDialog = new FieldNotesCoverDialog(context.Dialog);
        return await fieldNotesCoverDialog.ShowDialog<bool>(DialogOwner);
    }

    /// <summary>
    /// Holds the panel so its RequestClose can be wired through method groups. Panel must be
    /// assigned before either handler method runs.
    /// </summary>
    private sealed class Export2CadContext
    {
        public Export2CadPanel Panel = null!;

        internal void AddRequestCloseHandler(System.Action<Export2CadDialogResult?> handler) => Panel.RequestClose += handler;
        internal void RemoveRequestCloseHandler(System.Action<Export2CadDialogResult?> handler) => Panel.RequestClose -= handler;
    }

    /// <summary>
    /// Holds the chosen post-export action. Each button records its action, closes the desktop
    /// window when there is one and reports the action to the hosted dialog.
    /// </summary>
    private sealed class ExportSetoutPostExportBinding
    {
        /// <summary>
        /// Set by the caller before use; the null! initializer only silences the nullable warning.
        /// </summary>
        public MainView View = null!;
        /// <summary>
        /// Written only by Choose; read by the desktop path after ShowDialog returns.
        /// </summary>
        public ExportSetoutPointsPostExportAction PostExportAction;
        public Window? Window;
        public System.Action<ExportSetoutPointsPostExportAction>? OnComplete;

        /// <summary>
        /// Subscribe and Unsubscribe give the hosted dialog its completion hook without exposing
        /// the delegate field.
        /// </summary>
        internal void Subscribe(System.Action<ExportSetoutPointsPostExportAction> handler) => OnComplete += handler;
        internal void Unsubscribe(System.Action<ExportSetoutPointsPostExportAction> handler) => OnComplete -= handler;

        internal void OnOptionOneClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Choose(ExportSetoutPointsPostExportAction.OpenFile);
        internal void OnOptionTwoClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Choose(ExportSetoutPointsPostExportAction.OpenContainingDirectory);
        internal void OnOptionThreeClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Choose(ExportSetoutPointsPostExportAction.SendBluetooth);
        internal void OnOptionFourClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Choose(ExportSetoutPointsPostExportAction.None);

        /// <summary>
        /// The action is stored before the window closes, so the desktop caller resumes with the
        /// value already set. OnComplete then notifies a hosted dialog if one has subscribed.
        /// </summary>
        private void Choose(ExportSetoutPointsPostExportAction action)
        {
            PostExportAction = action;
            Window?.Close();
            OnComplete?.Invoke(action);
        }
    }

    private sealed class ExportSetoutPointsBinding
    {
        public ExportSetoutPointsDialogViewModel Dialog = null!;

        /// <summary>
        /// Closing is tied to the view model's RequestClose, not to a panel event, so the panel
        /// needs no close event of its own.
        /// </summary>
        internal void Subscribe(System.Action<ExportSetoutPointsDialogResult> handler) => Dialog.RequestClose += handler;
        internal void Unsubscribe(System.Action<ExportSetoutPointsDialogResult> handler) => Dialog.RequestClose -= handler;
    }

    private sealed class ExportToKmlBinding
    {
        public ExportToKmlPanel Panel = null!;

        /// <summary>
        /// Here the close event lives on the panel, so Panel must be assigned before Subscribe is
        /// called.
        /// </summary>
        internal void Subscribe(System.Action<ExportToKmlDialogResult> handler) => Panel.RequestClose += handler;
        internal void Unsubscribe(System.Action<ExportToKmlDialogResult> handler) => Panel.RequestClose -= handler;
    }

    private sealed class FieldNotesCoverContext
    {
        public FieldNotesCoverDialogViewModel Dialog = null!;

        /// <summary>
        /// The handler receives the dialog's bool result when the view model raises RequestClose.
        /// </summary>
        internal void AddCloseHandler(System.Action<bool> handler) => Dialog.RequestClose += handler;
        internal void RemoveCloseHandler(System.Action<bool> handler) => Dialog.RequestClose -= handler;
    }
}
