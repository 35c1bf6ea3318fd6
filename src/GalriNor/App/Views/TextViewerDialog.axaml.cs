/*
 * Dialog that shows a title and a text body. Its close button closes the window directly, except
 * on Android, where it raises RequestClose for the host to handle.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GalriNor.App.Views;

public partial class TextViewerDialog : Window
{
    /// <summary>
    /// Raised only by the close button, and only on Android.
    /// </summary>
    public event Action? RequestClose;

    public TextViewerDialog()
    {
        InitializeComponent();
    }

    public string DialogTitle
    {
        get => titleText.Text ?? string.Empty;
        set
        {
            // The setter updates both the window title and the header text, while the getter reads
            // the header.
            Title = value;
            titleText.Text = value;
        }
    }

    public string TextContent
    {
        get => contentText.Text ?? string.Empty;
        set => contentText.Text = value;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (OperatingSystem.IsAndroid())
        {
            RequestClose?.Invoke();
            return;
        }

        Close();
    }
}
