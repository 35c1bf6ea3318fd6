/*
 * A user control that shows the break-line view model and exposes a suggested width and height.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class CreateBreakLineDialogContent : UserControl
{
    /// <summary>
    /// These constants are public, so other code can read the size without creating an instance.
    /// </summary>
    public const double PreferredWidth = 470.0;

    public const double PreferredHeight = 260.0;

    public CreateBreakLineDialogContent()
    {
        InitializeComponent();
    }

    public CreateBreakLineDialogContent(CreateBreakLineDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
