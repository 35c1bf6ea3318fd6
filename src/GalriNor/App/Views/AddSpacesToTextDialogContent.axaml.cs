/*
 * User control that shows the add-spaces view model without a window of its own, and exposes two
 * public size constants, 340 by 205, for hosting code.
 */
using Avalonia.Controls;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    public partial class AddSpacesToTextDialogContent : UserControl
    {
        public const double ContentWidth = 340d;
        public const double ContentHeight = 205d;
        public AddSpacesToTextDialogContent()
        {
            InitializeComponent(); 
        }

        public AddSpacesToTextDialogContent(AddSpacesToTextDialogViewModel vm) : this()
        {
            DataContext = vm;
        }
    }
}
