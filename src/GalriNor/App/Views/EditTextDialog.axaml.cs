/*
 * Prompts for a single string in a modal window, closing with the entered text on OK or Enter and
 * with null on Cancel or Escape; IsMultiline switches between a one-line box and a taller wrapping
 * editor.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace GalriNor.App.Views;

public partial class EditTextDialog : Window
{
    public EditTextDialog()
    {
        InitializeComponent();
    }

    public string TextValue
    {
        // Null text from the box is reported as empty, so a confirmed result is never null.
        get => InputBox.Text ?? string.Empty;
        set => InputBox.Text = value;
    }

    public bool IsMultiline
    {
        get => InputBox.AcceptsReturn;
        set
        {
            InputBox.AcceptsReturn = value;
            InputBox.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
            Height = value ? 280 : 170;
            MinHeight = value ? 220 : 150;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        Close(TextValue);
    }

    private void OnValueTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(null);
            e.Handled = true;
            return;
        }

        // In multiline mode a plain Return is left to the box to insert a newline, and only
        // Ctrl+Return confirms.
        if (e.Key == Key.Return && (!IsMultiline || e.KeyModifiers.HasFlag(KeyModifiers.Control)))
        {
            Close(TextValue);
            e.Handled = true;
        }
    }
}
