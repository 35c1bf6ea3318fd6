/*
 * A window for the 3D point-grid view model that closes when the view model asks it to.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalriNor.App.Models.Survey;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class Create3DPointGridDialog : Window
{
    public Create3DPointGridDialog()
    {
        InitializeComponent();
    }

    public Create3DPointGridDialog(Create3DPointGridDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // The event is bound straight to Window.Close, so its delegate must match a Close
        // overload.
        viewModel.RequestClose += Close;
    }
}
