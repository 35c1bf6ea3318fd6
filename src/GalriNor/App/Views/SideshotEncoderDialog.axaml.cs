/*
 * Sideshot encoder dialog that returns the result carried by its view model's RequestClose event
 * as the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SideshotEncoderDialog : Window
{
    public SideshotEncoderDialog()
    {
        InitializeComponent();
    }

    public SideshotEncoderDialog(SideshotEncoderDialogViewModel vm)
        : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        // Unsubscribing on Closed keeps the view model from holding a reference to this window
        // after it closes.
        Closed += (_, _) =>
        {
            vm.RequestClose -= OnRequestClose;
        };
    }

    private void OnRequestClose(SideshotEncoderDialogResult result)
    {
        Close(result);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
