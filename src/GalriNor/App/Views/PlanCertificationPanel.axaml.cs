/*
 * User control that takes the plan certification view model as its data context and has no close
 * handling of its own.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class PlanCertificationPanel : UserControl
    {
        public PlanCertificationPanel()
        {
            InitializeComponent();
        }

        public PlanCertificationPanel(PlanCertificationDialogViewModel vm) : this()
        {
            DataContext = vm;
        }
    }
}
