/*
 * Builds a card from a dialog view model, stacking a subtitle, the input fields, an optional note
 * and a row of Clear, Cancel and OK buttons. Each field control binds two-way to that field
 * object's Value, so edits go straight into the view model's field objects. Clear calls the view
 * model's ClearValues, while Cancel and OK raise RequestClose with false or true and leave the
 * rest to the subscriber.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

/// <summary>
/// Data-entry card built from SeltaNoDataDialogViewModel. Closing is signalled through
/// RequestClose rather than by closing a window directly.
/// </summary>
public sealed class SeltaNoDataPanel : UserControl
{
    public SeltaNoDataPanel(SeltaNoDataDialogViewModel viewModel)
    {
        DataContext = viewModel;
        var title = viewModel.Title;
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock
        {
            Text = viewModel.Subtitle,
            Classes = { UiStyles.CharcoalTextClass }
        });
        body.Children.Add(BuildFields(viewModel));
        // When there is no note, a hidden empty TextBlock takes its place, so the body always has
        // four children in the same order.
        body.Children.Add(viewModel.HasNote
            ? new TextBlock
            {
                Text = viewModel.Note,
                Classes = { UiStyles.CharcoalTextClass }
            }
            : new TextBlock { IsVisible = false });
        body.Children.Add(Buttons(
            Button("Clear", viewModel.ClearValues),
            Button("Cancel", () => RequestClose?.Invoke(false)),
            Button("OK", () => RequestClose?.Invoke(true), true)));
        Content = Panel(title, body);
    }

    /// <summary>
    /// The argument is true for OK and false for Cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    private static Control BuildFields(SeltaNoDataDialogViewModel viewModel)
    {
        var root = new StackPanel { Spacing = 10 };
        // When any section exists, only the sections are rendered and viewModel.Fields is not
        // shown.
        if (viewModel.Sections.Count > 0)
        {
            foreach (var section in viewModel.Sections)
                root.Children.Add(AndroidPanelFactory.CreateSection(section.Title, BuildFields(section.Fields)));
        }
        else
        {
            root.Children.Add(BuildFields(viewModel.Fields));
        }

        return root;
    }

    private static StackPanel BuildFields(IEnumerable<SeltaNoDataField> fields)
    {
        var panel = new StackPanel { Spacing = 6 };
        foreach (var field in fields)
        {
            // UsesSelector chooses a ComboBox over its Options; otherwise the field gets a text
            // box.
            var control = field.UsesSelector ? Selector(field) : TextField(field);
            panel.Children.Add(AndroidPanelFactory.CreateLabeledField(field.Label, control, null));
        }
        return panel;
    }

    private static Control Selector(SeltaNoDataField field)
    {
        // DataContext is set to the field so the "Value" path resolves against the field rather
        // than the panel's view model. ItemsSource is assigned once rather than bound.
        var combo = new ComboBox { DataContext = field, ItemsSource = field.Options };
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Value", BindingMode.TwoWay));
        return combo;
    }

    private static Control TextField(SeltaNoDataField field)
    {
        // IsReadOnly is read only when the control is built, so later changes to the field's flag
        // do not reach the text box.
        var text = new TextBox { DataContext = field, IsReadOnly = field.IsReadOnly };
        text.Bind(TextBox.TextProperty, new Binding("Value", BindingMode.TwoWay));
        return text;
    }

    private static Button Button(string text, Action action, bool primary = false) =>
        SeltaNoAndroidPanelHelpers.CreateActionButton(text, action, primary);

    private static StackPanel Buttons(params Button[] buttons) =>
        AndroidPanelFactory.CreateButtonRow(buttons);

    private static Border Panel(string title, Control content) =>
        SeltaNoAndroidPanelHelpers.CreateCard(title, content);
}
