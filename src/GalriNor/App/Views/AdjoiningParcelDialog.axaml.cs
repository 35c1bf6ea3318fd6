/*
 * Window for the adjoining-parcel view model that closes with a boolean result when the view model
 * raises RequestClose.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class AdjoiningParcelDialog : Window
    {
        public AdjoiningParcelDialog()
        {
            InitializeComponent();
        }
        public AdjoiningParcelDialog(AdjoiningParcelDialogViewModel vm) : this()
        {
            DataContext = vm;
            vm.RequestClose += CloseDialog;
            // Unsubscribing on close stops the view model from holding this window and calling
            // Close on it after it is gone.
            Closed += (_, __) => vm.RequestClose -= CloseDialog; 
        }

        private void CloseDialog(bool result) => Close(result);  
    }
}
