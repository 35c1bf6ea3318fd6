using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Core;
using GalriNor.App.Services.Licensing;

namespace GalriNor.App.Views
{
/// <summary>
/// Startup reminder whose Close result tells the caller to purchase or stop reminding.
/// </summary>
public class LicenseStartupReminderDialog : Window
    {
        internal TextBlock? TitleText;
        internal TextBlock? MessageText;
        internal Button? SecondaryButton;
        internal Button? PrimaryButton;

        public LicenseStartupReminderDialog()
        {
            InitializeComponent();
        }

        public LicenseStartupReminderDialog(ReminderMessage spec) : this()
        {
            Title = spec.Title;
            // The controls come from InitializeComponent in this(), so they are set before use
            // here.
            TitleText.Text = spec.Title;
            MessageText.Text = spec.Message;
            PrimaryButton.Content = spec.PrimaryButtonText;
            SecondaryButton.Content = spec.SecondaryButtonText;
            // A blank secondary text hides the button, leaving only the purchase choice.
            SecondaryButton.IsVisible = !string.IsNullOrWhiteSpace(spec.SecondaryButtonText);
        }

        private void OnSecondaryButtonClick(object? sender, RoutedEventArgs e)
        {
            // The secondary button always returns DontShowAgain, whatever its label says.
            Close(LicenseStartupReminderResult.DontShowAgain);
        }

        private void OnPurchaseButtonClick(object? sender, RoutedEventArgs e)
        {
            Close(LicenseStartupReminderResult.Purchase);
        }
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            TitleText = this.FindControl<TextBlock>("TitleTextBlock");
            MessageText = this.FindControl<TextBlock>("MessageTextBlock");
            SecondaryButton = this.FindControl<Button>("SecondaryButton");
            PrimaryButton = this.FindControl<Button>("PurchaseButton");
        }
    }
}
