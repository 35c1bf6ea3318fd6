/*
 * Code-behind for the partition panel user control; it only loads its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalriNor.App.Views
{
    public partial class PartitionPanel : UserControl
    {
        public PartitionPanel()
        {
            InitializeComponent();
        }
    }
}
