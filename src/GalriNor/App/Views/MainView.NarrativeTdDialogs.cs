/*
 * Shows modal prompts and dialogs, each either as a separate owned window or as content hosted
 * inside the main view. Every method makes its own check to pick the path: `IsMobileEnvironment`
 * in most cases and `ShouldShowKeypad` for the JSON import. The hosted path passes subscribe and
 * unsubscribe delegates for a close event, so the host can attach to whatever event that content
 * raises to finish. The windowed path returns the value that the window passes to `Close`, with
 * `DialogOwner` as the owner.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using SkiaSharp;
using GalriNor.App.CAD;
using GalriNor.App.CAD.Models;
using GalriNor.App.Controls;
using GalriNor.App.Models;
using GalriNor.App.Models.Survey;
using GalriNor.App.Services;
using GalriNor.App.ViewModels;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Localization;

namespace GalriNor.App.Views
{
    public partial class MainView : UserControl    {
        /// <summary>
        /// Gets one line of trimmed text from the user. The same three-row layout is built for both
        /// paths, and only how the buttons end the dialog differs.
        /// </summary>
        private async Task<string> PromptForTextAsync(string initialText, string title) {
            if (IsMobileEnvironment()) {
                // Starts as null and is filled only by the host's subscribe delegate. The
                // `?.Invoke` calls mean a button click before subscription does nothing.
                Action<string>? onResult = null;
                var input = new TextBox { Text = initialText ?? string.Empty, Watermark = StringTable.BmC() };
                var cancel = CreateDialogButton(StringTable.GR(), false, 86);
                var ok = CreateDialogButton(StringTable.aB(), true, 86);
                // On the hosted path, cancel reports null through the close event.
                cancel.Click += (_, _) => onResult?.Invoke(null!);
                ok.Click += (_, _) => onResult?.Invoke(input.Text?.Trim() ?? string.Empty);
                var grid = new Grid { RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }, RowSpacing = 8, Margin = new Thickness(14),
                    Children = { new TextBlock { Text = StringTable.BqJ(), Classes = { StringTable.FV() } }, input,
                        new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                            Spacing = 8, Children = { cancel, ok } } } };
                // Grid children default to row 0, so without these calls the box and the buttons
                // would overlap the caption in the first row.
                Grid.SetRow(input, 1); Grid.SetRow(grid.Children[2], 2);
                // The 420 by 170 size matches the desktop window below, so both paths show the
                // prompt at the same size.
                return await ShowControlDialogWhenVisible<string>(title, grid, handler => onResult += handler, handler => onResult -= handler, new Size(420, 170), true, true, false, false);
            }
            var dialog = new Window { Title = title, Width = 420, Height = 170, CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var box = new TextBox { Text = initialText ?? string.Empty, Watermark = StringTable.BmC() };
            var cancelButton = CreateDialogButton(StringTable.GR(), false, 86);
            var okButton = CreateDialogButton(StringTable.aB(), true, 86);
            // On the windowed path, cancel yields an empty string. Closing the window any other
            // way yields `ShowDialog`'s default, which is null for string.
            cancelButton.Click += (_, _) => dialog.Close(string.Empty);
            okButton.Click += (_, _) => dialog.Close(box.Text?.Trim() ?? string.Empty);
            var content = new Grid { RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }, RowSpacing = 8, Margin = new Thickness(14),
                Children = { new TextBlock { Text = StringTable.BqJ(), Classes = { StringTable.FV() } }, box,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                        Spacing = 8, Children = { cancelButton, okButton } } } };
            Grid.SetRow(box, 1); Grid.SetRow(content.Children[2], 2);
            dialog.Content = content;
            return await dialog.ShowDialog<string>(DialogOwner);
        }
        /// <summary>
        /// Shows the complex conformance dialog for the narrative description. When hosted, the
        /// panel finishes through the view model's `RequestClose` and is given no fixed size
        /// (null).
        /// </summary>
        private async Task<NarrativeTechnicalDescriptionDialogResult?> ShowNarrativeTdComplexDialogAsync(NarrativeTdComplexConformanceDialogViewModel vm) {
            if (IsMobileEnvironment()) {
                var panel = new NarrativeTdComplexConformancePanel(vm);
                return await ShowControlDialog<NarrativeTechnicalDescriptionDialogResult?>(StringTable.BEb(), panel, handler => vm.RequestClose += handler, handler => vm.RequestClose -= handler, null, false, false, false);
            }
            return await new NarrativeTdComplexConformanceDialog(vm).ShowDialog<NarrativeTechnicalDescriptionDialogResult?>(DialogOwner);
        }
        /// <summary>
        /// Both paths use the same dialog type. The hosted path reuses the window's content and
        /// still closes on the view model's `RequestClose`.
        /// </summary>
        private async Task<NarrativeTechnicalDescriptionDialogResult?> ShowNarrativeTdDialogAsync(NarrativeTechnicalDescriptionDialogViewModel vm) {
            if (IsMobileEnvironment()) {
                // The dialog window's content is hosted in the in-app panel.
                return await ShowWindowContentDialogSized<NarrativeTechnicalDescriptionDialogResult?>(StringTable.BEO(), new NarrativeTechnicalDescriptionDialog(vm), handler => vm.RequestClose += handler, handler => vm.RequestClose -= handler, true, true);
            }
            return await new NarrativeTechnicalDescriptionDialog(vm).ShowDialog<NarrativeTechnicalDescriptionDialogResult?>(DialogOwner);
        }
        /// <summary>
        /// Both paths share one view model built from the parent folder and the current name. The
        /// hosted path finishes on the content control's `RequestClose`, not on an event of the
        /// view model.
        /// </summary>
        private async Task<string> PromptNewFolderNameAsync(string parentFolder, string currentName) {
            var viewModel = new NewFolderNameDialogViewModel(parentFolder, currentName);
            var content = new NewFolderNameDialogContent { DataContext = viewModel };
            if (IsMobileEnvironment()) {
                return await ShowControlDialogWhenVisible<string>(StringTable.BEt(), content, handler => content.RequestClose += handler, handler => content.RequestClose -= handler, new Size(420, 178), true, true, false, false);
            }
            return await new NewFolderNameDialog(viewModel).ShowDialog<string>(DialogOwner);
        }
        /// <summary>
        /// Runs the node JSON import dialog. Note that the branch depends on `ShouldShowKeypad`
        /// rather than on `IsMobileEnvironment`.
        /// </summary>
        private async Task<NodJsonImportDialogResult?> ShowNodJsonImportDialog(NodJsonImportDialogViewModel vm) {
            // These callbacks are set before either path is chosen, so file picking and messages
            // from the view model always go through this view's helpers.
            vm.PickJsonFileAsync = PickWorkingFileAsync;
            vm.ShowMessageAsync = ShowMessageAsync;
            if (ShouldShowKeypad()) {
                var panel = new NodJsonImportPanel(vm);
                return await ShowControlDialogWhenVisible<NodJsonImportDialogResult?>(StringTable.BEw(), panel, handler => panel.RequestClose += handler, handler => panel.RequestClose -= handler, new Size(584, 244), true, true, false, false);
            }
            return await new NodJsonImportDialog(vm).ShowDialog<NodJsonImportDialogResult?>(DialogOwner);
        }
        /// <summary>
        /// Edits a copy of the settings through a view model built from `settings`. When hosted,
        /// the 376 by 340 panel finishes on the view model's `RequestClose`, and the nullable
        /// result lets callers tell a cancel from new settings.
        /// </summary>
        private async Task<OsnapSettings?> ShowOsnapSettingsDialogAsync(OsnapSettings settings) {
            var vm = new ObjectSnapSettingsDialogViewModel(settings);
            if (IsMobileEnvironment()) {
                var content = new ObjectSnapSettingsDialogContent { DataContext = vm };
                return await ShowControlDialogWhenVisible<OsnapSettings?>(StringTable.aVU(), content, handler => vm.RequestClose += handler, handler => vm.RequestClose -= handler, new Size(376, 340), true, true, false, false);
            }
            return await new ObjectSnapSettingsDialog(vm).ShowDialog<OsnapSettings?>(DialogOwner);
        }
    }
}
