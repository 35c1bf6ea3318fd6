/*
 * Line-weight settings dialog whose state lives in its controls. The caller sets the options, the
 * display flag and the default weight through properties. OK closes with a
 * LineWeightSettingsResult built from them, and Cancel closes with null.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;

namespace GalriNor.App.Views
{
public partial class LineWeightSettingsDialog : Window
    {
        public LineWeightSettingsDialog()
        {
            InitializeComponent();
        }

        public bool IsDisplayEnabled
        {
            // IsChecked is a nullable bool, so an unset (null) state reads as false.
            get => DisplayEnabledCheckBox.IsChecked == true;
            set => DisplayEnabledCheckBox.IsChecked = value;
        }

        public IEnumerable<string> LineWeightOptions
        {
            set => LineWeightComboBox.ItemsSource = value;
        }

        public string? DefaultLineWeight
        {
            // This reads null when nothing is selected or the selected item is not a string.
            get => LineWeightComboBox.SelectedItem as string;
            set => LineWeightComboBox.SelectedItem = value;
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            // A null result tells the caller the dialog was cancelled.
            Close(null);
        }

        private void OnOkClick(object? sender, RoutedEventArgs e)
        {
            // A missing selection becomes an empty string, so the result never carries a null
            // weight.
            Close(new LineWeightSettingsResult(IsDisplayEnabled, DefaultLineWeight ?? string.Empty));
        }
    }
}
