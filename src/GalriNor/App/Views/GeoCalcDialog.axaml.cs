/*
 * Window for the GeoCalcDialogViewModel that closes on Escape or when the view model raises
 * RequestClose. It unsubscribes on Closed so that the view model keeps no handler pointing at the
 * closed window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class GeoCalcDialog : Window
{
    public GeoCalcDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Relies on the parameterless constructor to load the markup.
    /// </summary>
    public GeoCalcDialog(GalriNor.App.ViewModels.GeoCalcDialogViewModel vm)
        : this()
    {
        DataContext = vm;
        vm.RequestClose += Close;
        Closed += (_, _) => vm.RequestClose -= Close;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape closes the window and is marked handled so that it goes no further.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }
}
