/*
 * A modal prompt that returns edited text. OK closes with the box's contents, or an empty string
 * if they are null. Cancel closes with null, which lets callers tell a cleared value from a
 * cancelled edit.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace GalriNor.App.Views;

public partial class BlockAttributeMultilineEditorDialog : Window
{
    public BlockAttributeMultilineEditorDialog()
    {
        InitializeComponent();
    }

    public BlockAttributeMultilineEditorDialog(string? prompt, string? value)
    {
        InitializeComponent();
        PromptText.Text = prompt;
        ValueBox.Text = value;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Close(ValueBox.Text ?? System.String.Empty);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
