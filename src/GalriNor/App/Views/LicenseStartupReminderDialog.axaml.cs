/*
 * Startup license reminder window filled from a ReminderMessage. The spec's title is shown both as
 * the window title and in TitleText, and its message and button captions are copied onto the named
 * controls. Each button handler closes the window with its own LicenseStartupReminderResult.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Core;
using GalriNor.App.Services.Licensing;

namespace GalriNor.App.Views
{
public partial class LicenseStartupReminderDialog : Window
    {
        public LicenseStartupReminderDialog()
        {
            InitializeComponent();
        }

        public LicenseStartupReminderDialog(ReminderMessage spec) : this()
        {
            Title = spec.Title;
            TitleText.Text = spec.Title;
            MessageText.Text = spec.Message;
            PrimaryButton.Content = spec.PrimaryButtonText;
            SecondaryButton.Content = spec.SecondaryButtonText;
            // The secondary button is hidden when its text is null, empty or whitespace, so a spec
            // without that choice shows one button only.
            SecondaryButton.IsVisible = !string.IsNullOrWhiteSpace(spec.SecondaryButtonText);
        }

        private void OnSecondaryButtonClick(object? sender, RoutedEventArgs e)
        {
            // Closing with DontShowAgain returns that choice to the caller awaiting the dialog.
            Close(LicenseStartupReminderResult.DontShowAgain);
        }

        private void OnPurchaseButtonClick(object? sender, RoutedEventArgs e)
        {
            Close(LicenseStartupReminderResult.Purchase);
        }
    }
}
