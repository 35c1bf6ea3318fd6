using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class MainView : UserControl
{
    // The unsaved-changes panel with its three choices.
    private static readonly Size SaveChangesDialogSize = new(460, 190);

    /// <summary>
    /// A file picker given no start folder opens in the folder it remembers under its setting key.
    /// </summary>
    private static string? NoInitialFilePath() => null;

    /// <summary>
    /// The same empty start folder, for the pickers whose own title names what they open.
    /// </summary>
    private static string? NoInitialTitle() => null;

    /// <summary>
    /// Builds the content of a hosted choice dialog: an optional caption, the message and one
    /// button per choice, in the given order. A button reports its choice through onChoice; the
    /// default choice gets the accent style.
    /// </summary>
    private static Control BuildChoiceLayout<T>(
        string? title,
        string message,
        IReadOnlyList<(string Content, bool IsDefault, T Choice)> choices,
        Action<T> onChoice)
    {
        var content = new StackPanel { Spacing = 10 };
        if (!string.IsNullOrWhiteSpace(title))
        {
            var titleBlock = new TextBlock
            {
                Text = title,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15,
                FontWeight = FontWeight.SemiBold
            };
            titleBlock.Classes.Add(CadMessageCatalog.DialogCaption);
            content.Children.Add(titleBlock);
        }

        content.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });

        var choiceRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        foreach (var (label, isDefault, choice) in choices)
        {
            var button = CreateDialogButton(label, isDefault, Math.Max(86, label.Length * 8));
            var selectedChoice = choice;
            button.Click += (_, _) => onChoice?.Invoke(selectedChoice);
            choiceRow.Children.Add(button);
        }

        var grid = new Grid
        {
            Margin = new Thickness(16),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        grid.Children.Add(content);
        grid.Children.Add(choiceRow);
        Grid.SetRow(choiceRow, 1);
        return grid;
    }

    /// <summary>
    /// Asks where to save an image. The file type's pattern is the part in parentheses of its
    /// display name, as in "PNG Image (*.png)"; a name without one offers no pattern.
    /// </summary>
    private async Task<string?> SaveImageAsync(string title, string? initialFileName, string fileTypeName)
    {
        var open = fileTypeName.LastIndexOf('(');
        var close = fileTypeName.LastIndexOf(')');
        var pattern = open >= 0 && close > open ? fileTypeName[(open + 1)..close].Trim() : string.Empty;
        var kind = pattern.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || pattern.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? SaveAsFileTypeKind.JpegFile
            : SaveAsFileTypeKind.PngFile;
        return await ShowSaveAsFileDialogAsync(
            title,
            initialFileName ?? string.Empty,
            title,
            [new SaveAsFileTypeOption(kind, fileTypeName, pattern)],
            kind,
            pattern,
            true);
    }
}
