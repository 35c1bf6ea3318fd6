/*
 * Builds this view's code-made dialogs: an export summary with copy buttons, a one-line text
 * prompt and a two-choice confirm, plus entry points that show a view model either as an in-view
 * overlay or as a separate window. Each overlay is handed two lambdas that attach and detach a
 * close handler, and its buttons or view model call that handler with the result. Which form a
 * dialog takes depends on ShouldShowKeypad or IsMobileEnvironment.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alignment;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Shows the export result as a message, a Folder/Files grid and Copy and OK buttons; the copy
    /// buttons keep the dialog open, and only OK invokes the close handler.
    /// </summary>
    private async Task ShowExportCompletionPanelAsync(ExportCompletionOptions options)
    {
        var text = new TextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap,
            Classes = { AppTheme.SubduedTextClass },
            FontSize = 12d
        };

        // A null folder becomes empty, so the copy button's empty check also covers a missing
        // folder.
        var folderPath = options.OutputFolderPath ?? string.Empty;
        var filesText = JoinNonEmptyPaths(options.OutputFilePaths);

        var msgText = new TextBlock
        {
            Text = options.Message,
            TextWrapping = TextWrapping.Wrap,
            Classes = { AppTheme.PrimaryTextClass },
            FontSize = 13d
        };

        // The placeholder is only displayed; the copy handler uses folderPath, so with no folder
        // nothing is copied instead of "(no output folder)".
        var folderText = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(folderPath) ? "(no output folder)" : folderPath,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 0,
            Classes = { AppTheme.PrimaryTextClass },
            FontSize = 12d
        };

        var filesTextBlock = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(filesText) ? "(no files)" : filesText,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 0,
            Classes = { AppTheme.PrimaryTextClass },
            FontSize = 12d
        };

        var copyFolderButton = CreateDialogButton("Copy folder", false, 118d);
        var copyFilesButton = CreateDialogButton("Copy file paths", false, 96d);
        var okButton = CreateDialogButton("OK", true, 78d);

        // After a copy the dialog stays open, so focus is handed back to it for further keyboard
        // use.
        copyFolderButton.Click += async (_, _) =>
        {
            await CopyTextIfAvailableAsync(folderPath, "Copied folder path.");
            RefocusMessageDialog();
        };

        copyFilesButton.Click += async (_, _) =>
        {
            await CopyTextIfAvailableAsync(filesText, "Copied file paths.");
            RefocusMessageDialog();
        };

        // A 2×2 grid with labels in the Auto column and paths in the star column, whose zero
        // MinWidth lets long paths wrap instead of widening the dialog.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("*,Auto"),
            ColumnSpacing = 10,
            RowSpacing = 8,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // With no row or column set, the "Folder:" label sits at row 0, column 0.
        body.Children.Add(new TextBlock
        {
            Text = "Folder:",
            Classes = { AppTheme.SubduedTextClass },
            VerticalAlignment = VerticalAlignment.Top
        });
        body.Children.Add(folderText);
        Grid.SetColumn(folderText, 1);

        var filesLabel = new TextBlock
        {
            Text = "Files:",
            Classes = { AppTheme.SubduedTextClass },
            VerticalAlignment = VerticalAlignment.Top
        };
        body.Children.Add(filesLabel);
        Grid.SetRow(filesLabel, 1);

        Grid.SetRow(filesTextBlock, 1);
        Grid.SetColumn(filesTextBlock, 1);
        body.Children.Add(filesTextBlock);

        var content = new StackPanel
        {
            Spacing = 10,
            Margin = new Avalonia.Thickness(18),
            Children =
            {
                msgText,
                body,
                text
            }
        };

        // A WrapPanel lets the buttons drop to a new line when the dialog is narrower than their
        // combined width.
        var buttonRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                copyFilesButton,
                copyFolderButton,
                okButton
            }
        };

        foreach (var child in buttonRow.Children)
        {
            // Left and top margins of 4 space the buttons both along a row and between wrapped
            // rows.
            child.Margin = new Avalonia.Thickness(4, 4, 0, 0);
        }

        var dialogBody = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12,
            Children =
            {
                content,
                buttonRow
            }
        };

        Grid.SetRow(buttonRow, 1);
        buttonRow.Margin = new Avalonia.Thickness(18, 0, 18, 18);

        // Stays null until ShowControlDialog's subscribe lambda adds a handler; the
        // null-conditional makes an earlier OK click do nothing.
        Action<object?>? closeHandler = null;
        okButton.Click += (_, _) => closeHandler?.Invoke(null);

        await ShowControlDialog<object?>(
            options.Title,
            dialogBody,
            handler => closeHandler += handler,
            handler => closeHandler -= handler,
            new Size(620, 260),
            true,
            true,
            false,
            false);
    }

    /// <summary>
    /// Copies the text when there is any and reports the copy on the command line.
    /// </summary>
    private async Task CopyTextIfAvailableAsync(string text, string copiedMessage)
    {
        // Empty or whitespace-only text neither touches the clipboard nor records a message.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        await CopyTextToClipboardAsync(text);
        // With no ViewModel the text is still copied; only the command-line record is skipped.
        ViewModel?.CommandLineService.Record(copiedMessage);
    }

    /// <summary>
    /// Gives focus back to the hosted message dialog, which stays open after a copy.
    /// </summary>
    private void RefocusMessageDialog()
    {
        FocusContentHost();
    }

    private async Task<string?> PromptForSingleLineTextAsync(string title)
    {
        var textBox = new TextBox
        {
            Width = 260,
            Watermark = "Type a title"
        };

        var okButton = CreateDialogButton("OK", true, 90);
        var cancelButton = CreateDialogButton("Cancel", false, 90);

        Action<string?>? callback = null;
        // OK maps a null Text to an empty string, so the caller can tell OK with an empty box ("")
        // from Cancel (null).
        okButton.Click += (_, _) => callback?.Invoke(textBox.Text ?? string.Empty);
        cancelButton.Click += (_, _) => callback?.Invoke(null);
        // Focusing and selecting once the box is in the visual tree lets the user type over any
        // existing text straight away.
        textBox.AttachedToVisualTree += (_, _) =>
        {
            textBox.Focus();
            textBox.SelectAll();
        };

        var content = new Grid
        {
            Margin = new Avalonia.Thickness(16),
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                textBox,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Spacing = 8,
                    [Grid.RowProperty] = 1,
                    Children =
                    {
                        okButton,
                        cancelButton
                    }
                }
            }
        };

        // The subscribe lambda assigns rather than adds, and the unsubscribe lambda clears it, so
        // at most one handler is attached at a time.
        return await ShowControlDialogWhenVisible<string?>(
            title,
            content,
            handler => callback = handler,
            _ => callback = null,
            default,
            false,
            false,
            false);
    }

    private async Task<bool> PromptForYesNoCancelAsync(string name, string title)
    {
        Action<bool?>? closeHandler = null;
        // Cancel carries false and "90-day (custom)" carries true; each click passes that value to
        // the close handler.
        var content = BuildChoiceLayout<bool>(
            null,
            "Confirm: " + name,
            [
                ("Cancel", false, false),
                ("90-day (custom)", true, true)
            ],
            value => closeHandler?.Invoke(value));

        var choice = await ShowControlDialogWhenVisible<bool?>(
            title,
            content,
            handler => closeHandler += handler,
            handler => closeHandler -= handler,
            new Size(460, 180),
            true,
            true,
            false,
            false);

        // A dialog closed without a choice yields null, which GetValueOrDefault turns into false,
        // so only the second button returns true.
        return choice.GetValueOrDefault();
    }

    private async Task<bool> ShowApprovingSignatoryDialog(
        ApprovingSignatoryDialogViewModel vm)
    {
        // When the keypad is shown no owner is passed; the overlay branch below does not use the
        // owner in any case.
        return await ShowApprovingSignatoryDialogInWindow(vm, ShouldShowKeypad() ? null : DialogOwner);
    }

    private async Task<bool> ShowApprovingSignatoryDialogInWindow(
        ApprovingSignatoryDialogViewModel vm, Window? owner)
    {
        // With the keypad the signatory view is shown as a panel inside this view; otherwise it
        // opens as a modal window under the given owner.
        if (ShouldShowKeypad())
        {
            var panel = new ApprovingSignatoryPanel(vm);
            var overlayResult = await ShowControlDialogWhenVisible<bool>(
                "Signature block",
                panel,
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                new Size(508, 511),
                true,
                true,
                false,
                false);
            return overlayResult;
        }

        var dialog = new ApprovingSignatoryDialog(vm);
        return await ShowModalDialogAsync<bool>(dialog, owner);
    }

    private async Task<ArcToSegmentsDialogResult?> ShowArcToSegmentsDialog(ArcToSegmentsDialogViewModel vm)
    {
        // This chooses on IsMobileEnvironment, not ShouldShowKeypad, unlike the signatory and
        // engineer dialogs.
        if (IsMobileEnvironment())
        {
            var panel = new ArcToSegmentsPanel(vm);
            var overlayResult = await ShowControlDialog<ArcToSegmentsDialogResult?>(
                "Arc to straight segments",
                panel,
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                new Size(299, 385),
                true,
                true,
                false,
                false);
            return overlayResult;
        }

        var dialog = new ArcToSegmentsDialog(vm);
        // The desktop branch calls the window's ShowDialog with DialogOwner directly and returns
        // its nullable result.
        return await dialog.ShowDialog<ArcToSegmentsDialogResult?>(DialogOwner);
    }

    private async Task<bool> ShowGeodeticEngineerInfoDialog(GeodeticEngineerInfoDialogViewModel vm)
    {
        if (ShouldShowKeypad())
        {
            var panel = new GeodeticEngineerInfoPanel(vm);
            // Passes a null size, unlike the other overlays, which pass fixed sizes.
            return await ShowControlDialogWhenVisible<bool>(
                "Geodetic engineer",
                panel,
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler,
                null,
                true,
                true,
                false,
                false);
        }

        var dialog = new GeodeticEngineerInfoDialog(vm);
        // Called without an owner argument, unlike the signatory dialog.
        return await ShowModalDialogAsync<bool>(dialog);
    }

    private async Task ShowGeoCalcDialog(GeoCalcDialogViewModel vm)
    {
        // The same window object is built for both branches; on mobile it becomes the content of a
        // window-style message dialog.
        var dialog = new GeoCalcDialog(vm);
        if (IsMobileEnvironment())
        {
            await ShowWindowMessageDialog(
                "Geographic calculator",
                dialog,
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler);
            return;
        }

        await dialog.ShowDialog(DialogOwner);
    }

    private async Task ShowAuditReportDrawingDialogAsync(AuditReportDrawingDialogViewModel vm)
    {
        if (IsMobileEnvironment())
        {
            // On mobile the view is created with DataContext set to vm; the desktop branch uses
            // the constructor that takes vm.
            var panel = new AuditReportDrawingDialog { DataContext = vm };
            await ShowWindowMessageDialog(
                "Create audit report drawing",
                panel,
                handler => vm.RequestClose += handler,
                handler => vm.RequestClose -= handler);
            return;
        }

        var dialog = new AuditReportDrawingDialog(vm);
        await dialog.ShowDialog(DialogOwner);
    }
}
