/*
 * Window for the add-spaces view model: when the view model raises RequestClose, the window closes
 * and passes that result to whoever awaited the dialog.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;
using GalriNor.App.Models;

namespace GalriNor.App.Views
{
    public partial class AddSpacesToTextDialog : Window
    {
        public AddSpacesToTextDialog()
        {
            InitializeComponent();
        }
        public AddSpacesToTextDialog(AddSpacesToTextDialogViewModel vm) : this()
        {
            DataContext = vm;
            vm.RequestClose += CloseDialog;
        }

        private void CloseDialog(AddSpacesToTextDialogResult result)
        {
            Close(result);
        }
    }
}
