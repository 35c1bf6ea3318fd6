/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views
{
    public partial class QuickSelectContent : UserControl
    {
        public QuickSelectContent()
        {
            InitializeComponent();
        }
    }
}
