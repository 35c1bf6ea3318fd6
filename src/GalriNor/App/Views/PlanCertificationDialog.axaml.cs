/*
 * Shows the plan certification view model in a window that closes with the view model's result
 * when it raises RequestClose; the subscription is removed once the window closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class PlanCertificationDialog : Window
    {
        public PlanCertificationDialog()
        {
            InitializeComponent();
        }

        public PlanCertificationDialog(PlanCertificationDialogViewModel vm) : this()
        {
            DataContext = vm;
            vm.RequestClose += OnRequestClose;
            Closed += (_, _) => vm.RequestClose -= OnRequestClose;
        }

        private void OnRequestClose(PlanCertificationDialogResult result)
        {
            Close(result);
        }
    }
}
