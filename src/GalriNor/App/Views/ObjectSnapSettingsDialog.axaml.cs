/*
 * Modal window around ObjectSnapSettingsDialogViewModel. The parameterless constructor builds one
 * over default OsnapSettings, and the view model's RequestClose closes the window with the given
 * OsnapSettings, or null, as the dialog result.
 */
using Avalonia.Controls;
using GalriNor.App.CAD.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class ObjectSnapSettingsDialog : Window
{
    public ObjectSnapSettingsDialog()
        : this(new ObjectSnapSettingsDialogViewModel(new OsnapSettings()))
    {
    }

    public ObjectSnapSettingsDialog(ObjectSnapSettingsDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += ViewModelRequestedClose;
    }

    private void ViewModelRequestedClose(OsnapSettings? result)
    {
        if (DataContext is ObjectSnapSettingsDialogViewModel viewModel)
        {
            // Detaches before closing so that this handler runs only once.
            viewModel.RequestClose -= ViewModelRequestedClose;
        }

        Close(result);
    }
}
