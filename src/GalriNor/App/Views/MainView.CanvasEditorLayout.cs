/*
 * Builds form pieces in code, placed on Canvases or in Grid rows and styled through class names
 * from StringTable. It also moves the shared OverlayBorder between RootGrid and the panel that
 * hosts a picker. AttachOverlayToPickerPanel moves the overlay into a picker's host and records
 * that host in canvasHost. ReleaseOverlayIfUnused later returns the overlay to RootGrid once the
 * host holds no picker panel, so it acts only after a successful attach. The GetTrimmed… helpers
 * read back what the built inputs hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Localization;
using GalriNor.App.Controls;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

public partial class MainView
{
    /// <summary>
    /// The fixed 130 by 24 size gives every date field the same footprint on the canvas.
    /// </summary>
    private static CompactDateInput CreateDateInput(string selectedDate)
    {
        return new CompactDateInput
        {
            SelectedDateText = selectedDate,
            DateFormat = StringTable.aRd(),
            Width = 130,
            Height = 24
        };
    }

    /// <summary>
    /// Label and control are placed separately: the label at labelLeft (24 by default) and
    /// labelTop, the control at its own coordinates. The label is added first, so where the two
    /// overlap at equal ZIndex the control is drawn on top.
    /// </summary>
    private static void PlaceLabeledOnCanvas(Canvas parent, string labelText, double labelTop, Control control, double controlLeft, double controlTop, double labelLeft = 24d)
    {
        var label = new TextBlock
        {
            Text = labelText
        };
        label.Classes.Add(StringTable.aRE());
        Canvas.SetLeft(label, labelLeft);
        Canvas.SetTop(label, labelTop);
        parent.Children.Add(label);

        Canvas.SetLeft(control, controlLeft);
        Canvas.SetTop(control, controlTop);
        parent.Children.Add(control);
    }

    /// <summary>
    /// Three Auto rows 12 apart: the heading in row 0 (the default row), topControl in row 1,
    /// bottomControl in row 2. Both controls have their row set here and must not already sit in
    /// another parent.
    /// </summary>
    private static Border CreateSectionCard(string title, string description, Control topControl, Control bottomControl)
    {
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 12
        };
        panel.Children.Add(CreateHeading(title, description));

        Grid.SetRow(topControl, 1);
        panel.Children.Add(topControl);

        Grid.SetRow(bottomControl, 2);
        panel.Children.Add(bottomControl);

        var shell = new Border
        {
            Margin = new Thickness(12),
            Child = panel
        };
        shell.Classes.Add(StringTable.Fq());
        shell.Classes.Add(StringTable.FR());
        return shell;
    }

    private static StackPanel CreateHeading(string title, string description)
    {
        var titleBlock = new TextBlock
        {
            Text = title
        };
        titleBlock.Classes.Add(StringTable.FS());

        var descriptionBlock = new TextBlock
        {
            Text = description
        };
        descriptionBlock.Classes.Add(StringTable.rw());

        return new StackPanel
        {
            Children =
            {
                titleBlock,
                descriptionBlock
            }
        };
    }

    /// <summary>
    /// Returns early when the overlay is already at the root, so repeated calls do nothing more.
    /// Removing it from its old panel first matters because an Avalonia control can have only one
    /// parent.
    /// </summary>
    private void MoveOverlayToRoot()
    {
        if (ReferenceEquals(OverlayBorder.Parent, RootGrid))
        {
            return;
        }

        if (OverlayBorder.Parent is Panel currentParent)
        {
            currentParent.Children.Remove(OverlayBorder);
        }

        Grid.SetRow(OverlayBorder, 0);
        // Spans every root row, with a minimum of one: three RowDefinitions give a span of 3, none
        // gives 1.
        Grid.SetRowSpan(OverlayBorder, Math.Max(1, RootGrid.RowDefinitions.Count));
        // ZIndex 2000 orders the overlay above root-grid siblings that have lower values.
        OverlayBorder.SetValue(ZIndexProperty, 2000);
        RootGrid.Children.Add(OverlayBorder);
    }

    private void AttachOverlayToPickerPanel(Control sourceControl)
    {
        // Finds the nearest visual ancestor that IsPickerPanel accepts and takes that picker's
        // visual parent. If no ancestor matches, or the parent is not a Panel, host is null and
        // the overlay stays where it is.
        var host = sourceControl.GetVisualAncestors()
            .OfType<Control>()
            .FirstOrDefault(CustomPickerPanelHost.IsPickerPanel)?.GetVisualParent() as Panel;
        if (host == null)
        {
            return;
        }

        if (!ReferenceEquals(OverlayBorder.Parent, host))
        {
            if (OverlayBorder.Parent is Panel currentParent)
            {
                currentParent.Children.Remove(OverlayBorder);
            }

            host.Children.Add(OverlayBorder);
        }

        // Set on every successful call, even when the overlay was already in host. 100000 is far
        // above the 2000 used at the root, but ZIndex only orders siblings within the same panel.
        OverlayBorder.SetValue(ZIndexProperty, 100000);
        // Recorded so that ReleaseOverlayIfUnused knows which panel to check.
        canvasHost = host;
    }

    private void ReleaseOverlayIfUnused()
    {
        if (canvasHost == null)
        {
            return;
        }

        // The overlay stays while any child of the host passes IsPickerPanelControl.
        if (canvasHost.Children.OfType<Control>().Any(IsPickerPanelControl))
        {
            return;
        }

        // Cleared before the move, so further release calls return at once until the next attach.
        canvasHost = null;
        MoveOverlayToRoot();
    }

    /// <summary>
    /// The label goes in column 0 and the control in column 1 of rowIndex, so the caller's grid
    /// should define both columns and that row.
    /// </summary>
    private static void AddLabeledGridRow(Grid grid, int rowIndex, string labelText, Control control)
    {
        var label = new TextBlock
        {
            Text = labelText,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Classes.Add(StringTable.FV());
        Grid.SetRow(label, rowIndex);
        grid.Children.Add(label);

        Grid.SetRow(control, rowIndex);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
    }

    private static TextBox CreateReadOnlyTextBox()
    {
        return new TextBox
        {
            IsReadOnly = true
        };
    }

    private static TextBlock CreateWrappedText()
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        tb.Classes.Add(StringTable.kE());
        return tb;
    }

    private static Button CreateButton(string content, double width)
    {
        var button = new Button
        {
            Content = content,
            Width = width
        };
        button.Classes.Add(StringTable.ds());
        return button;
    }

    /// <summary>
    /// Buttons are added in argument order, right-aligned with 10 between them; calling with no
    /// arguments gives an empty panel.
    /// </summary>
    private static StackPanel CreateButtonBar(params Button[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10
        };
        foreach (var button in buttons)
        {
            panel.Children.Add(button);
        }

        return panel;
    }

    private static string GetTrimmedText(TextBox textBox)
    {
        // A null Text gives an empty string; "  ab  " gives "ab".
        return textBox.Text?.Trim() ?? string.Empty;
    }

    private static string GetTrimmedDateText(CompactDateInput dateInput)
    {
        // The same rule applies to the date text: null becomes empty, and surrounding spaces are
        // dropped.
        return dateInput.SelectedDateText?.Trim() ?? string.Empty;
    }
}
