/*
 * Shows a list of strings in a modal window and returns the chosen string through Close. Confirm
 * and double-tap return the current selection, which is null when nothing is selected, and Cancel
 * returns null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Collections.Generic;

namespace GalriNor.App.Views
{
    public partial class OptionSelectorDialog : Window
    {
        public OptionSelectorDialog()
        {
            InitializeComponent();
            OptionsListBox.DoubleTapped += (_, _) => Close(SelectedValue);
        }

        public string DialogTitle
        {
            get => TitleTextBlock.Text ?? string.Empty;
            set
            {
                // The window caption and the heading text are set together, so the getter reads
                // only the heading.
                Title = value;
                TitleTextBlock.Text = value;
            }
        }

        /// <summary>
        /// Write-only: the list's items are replaced, and nothing reads them back.
        /// </summary>
        public IEnumerable<string> Options
        {
            set => OptionsListBox.ItemsSource = value;
        }

        public string? SelectedValue
        {
            // Non-string items and an empty selection both give null.
            get => OptionsListBox.SelectedItem as string;
            set => OptionsListBox.SelectedItem = value;
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Close(null);
        }

        private void OnConfirmClick(object? sender, RoutedEventArgs e)
        {
            Close(SelectedValue);
        }
    }
}
