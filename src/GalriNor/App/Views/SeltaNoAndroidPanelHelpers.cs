/*
 * Builds Avalonia controls in code for panels: titled cards, lists of labelled text boxes, forms
 * generated by reflection over an object's properties, and buttons wired to callbacks. Editors get
 * binding paths rather than values, so they read and write whatever data context the surrounding
 * view supplies.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

internal static class SeltaNoAndroidPanelHelpers
{
    /// <summary>
    /// The title sits in the auto-sized first row and the content fills the star row; the passed
    /// content control has its alignment changed in place.
    /// </summary>
    public static Border CreateCard(string title, Control content)
    {
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 12 };
        grid.Children.Add(new TextBlock { Text = title, Classes = { "PageTitle" }, FontWeight = FontWeight.SemiBold });
        content.HorizontalAlignment = HorizontalAlignment.Stretch;
        content.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetRow(content, 1);
        grid.Children.Add(content);
        return new Border { Classes = { "Surface" }, Padding = new Thickness(16), Child = grid };
    }

    /// <summary>
    /// Each pair's Value goes to CreateBoundTextBox, the slot CreateFormFromProperties fills with a
    /// property name, and the Key gets a full-width colon as its label; no pairs give an empty
    /// panel.
    /// </summary>
    public static StackPanel CreateFieldList(params (string Key, string Value)[] fields)
    {
        var panel = new StackPanel { Spacing = 6 };
        foreach (var field in fields)
        {
            var key = field.Key;
            var value = field.Value;
            panel.Children.Add(AndroidPanelFactory.CreateLabeledField(key + "：", AndroidPanelFactory.CreateBoundTextBox(value), null));
        }
        return panel;
    }

    public static Control CreateFormFromProperties(object target)
    {
        var panel = new StackPanel { Spacing = 6 };
        // Properties with these names never get an editor, even if readable, writable and of a
        // supported type.
        var skip = new HashSet<string> { "DialogResult", "Title", "ScaleFactor", "IsPercent", "OffsetValue", "UseObjectOrigin", "Angle" };
        // Only the type of target is used; the bindings use property names as paths and resolve
        // against the panel's inherited data context.
        foreach (var property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (skip.Contains(property.Name) || !property.CanRead || !property.CanWrite || typeof(ICommand).IsAssignableFrom(property.PropertyType))
            {
                continue;
            }

            // bool gets a check box; string, decimal and other primitives get a text box; any
            // other type, including enums and nullable types, gets no editor and is skipped.
            Control? editor = property.PropertyType == typeof(bool)
                ? CreateBoundCheckBox(Label(property.Name), property.Name)
                : property.PropertyType == typeof(string) || property.PropertyType.IsPrimitive || property.PropertyType == typeof(decimal)
                    ? AndroidPanelFactory.CreateLabeledField(Label(property.Name) + "：", AndroidPanelFactory.CreateBoundTextBox(property.Name), null)
                    : null;
            if (editor != null)
            {
                panel.Children.Add(editor);
            }
        }
        return panel;
    }

    public static CheckBox CreateBoundCheckBox(string content, string path)
    {
        var toggle = new CheckBox { Content = content, Classes = { "ItemMeta" } };
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return toggle;
    }

    public static TextBlock CreateWrappedText(string path)
    {
        var text = new TextBlock { Classes = { "ItemMeta" }, TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.Default });
        return text;
    }

    public static Button CreateActionButton(string text, Action onClick, bool primary = false)
    {
        var button = AndroidPanelFactory.CreateButton(text, primary);
        button.Click += (_, _) => onClick();
        return button;
    }

    public static Button CreateAsyncButton(string text, Func<System.Threading.Tasks.Task> onClick, bool primary = false)
    {
        var button = AndroidPanelFactory.CreateButton(text, primary);
        button.Click += async (_, _) => await onClick();
        return button;
    }

    /// <summary>
    /// Inserts a space before each upper-case letter after the first character unless a space
    /// already precedes it, so OffsetValue becomes Offset Value; blank names give an empty string.
    /// </summary>
    private static string Label(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var chars = new List<char>();
        foreach (var ch in name)
        {
            if (chars.Count > 0 && char.IsUpper(ch) && !char.IsWhiteSpace(chars[^1]))
            {
                chars.Add(' ');
            }
            chars.Add(ch);
        }
        return new string(chars.ToArray());
    }
}
