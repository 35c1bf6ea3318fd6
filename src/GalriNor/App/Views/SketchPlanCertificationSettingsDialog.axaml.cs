/*
 * Certification settings dialog for sketch plans that closes with the boolean its view model sends
 * through RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views;

public partial class SketchPlanCertificationSettingsDialog : Window
{
    public SketchPlanCertificationSettingsDialog()
    {
        InitializeComponent();
    }

    public SketchPlanCertificationSettingsDialog(SketchPlanCertificationDialogViewModel vm)
        : this()
    {
        DataContext = vm;
        vm.RequestClose += OnRequestClose;
        // Detaches when closed, so the view model keeps no reference to this window.
        Closed += (_, _) =>
        {
            vm.RequestClose -= OnRequestClose;
        };
    }

    private void OnRequestClose(bool result)
    {
        Close(result);
    }
}
