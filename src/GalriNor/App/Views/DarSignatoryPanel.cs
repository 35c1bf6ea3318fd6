using System;
using Avalonia.Controls;
using Avalonia.Layout;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views;

/// <summary>
/// Edits go to a private copy, so the caller's record is left unchanged unless OK hands the copy
/// back.
/// </summary>
public sealed class DarSignatoryPanel : UserControl
{
    private readonly DarSignatoryRecord _model;
    private Action<DarSignatoryRecord?>? _requestClose;

    public DarSignatoryPanel(DarSignatoryRecord model)
    {
        // Cloning here means Cancel needs no undo, because field bindings only ever write to the
        // copy.
        _model = model.Clone();
        DataContext = _model;

        var title = "Private Signatory Registration";
        var root = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Private signatory", Classes = { "label" } },
                BuildFieldGrid(),
                BuildButtons(
                    BuildCommandButton("Cancel", () => _requestClose?.Invoke(null)),
                    BuildCommandButton("OK", () => _requestClose?.Invoke(_model), true))
            }
        };

        Content = BuildGroupBox(title, root);
    }

    /// <summary>
    /// The event uses explicit accessors over the private delegate, so the button lambdas can
    /// invoke the current subscribers.
    /// </summary>
    public event Action<DarSignatoryRecord?>? RequestClose
    {
        add => _requestClose += value;
        remove => _requestClose -= value;
    }

    private static Grid BuildFieldGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Only the first path uses nameof; the rest are literal property names on
        // DarSignatoryRecord, which a rename would not update.
        grid.Children.Add(BuildSection("Primary Signatory", BuildFieldStrip(
            ("Registration Number", nameof(DarSignatoryRecord.RegistrationNumber)),
            ("Name", "Name"),
            ("Position", "Position"),
            ("Company", "Company"),
            ("Address", "Address"),
            ("Phone", "Phone"),
            ("Email", "Email"),
            ("Date Signed", "DateSigned"))));

        // The secondary group mirrors the primary labels but binds to properties prefixed with
        // Secondary, placed in the second column.
        var right = BuildSection("Secondary Signatory", BuildFieldStrip(
            ("Registration Number", "SecondaryRegistrationNumber"),
            ("Name", "SecondaryName"),
            ("Position", "SecondaryPosition"),
            ("Company", "SecondaryCompany"),
            ("Address", "SecondaryAddress"),
            ("Phone", "SecondaryPhone"),
            ("Email", "SecondaryEmail"),
            ("Date Signed", "SecondaryDateSigned")));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        return grid;
    }

    private static StackPanel BuildFieldStrip(params (string Label, string Path)[] fields)
    {
        return SeltaNoAndroidPanelHelpers.CreateFieldList(fields);
    }

    private static Button BuildCommandButton(string label, Action action, bool isAccent = false)
    {
        return SeltaNoAndroidPanelHelpers.CreateActionButton(label, action, isAccent);
    }

    private static StackPanel BuildButtons(params Button[] buttons)
    {
        return AndroidPanelFactory.CreateButtonRow(buttons);
    }

    private static Border BuildGroupBox(string title, Control content)
    {
        return SeltaNoAndroidPanelHelpers.CreateCard(title, content);
    }

    private static Border BuildSection(string title, Control content)
    {
        return AndroidPanelFactory.CreateSection(title, content);
    }
}
