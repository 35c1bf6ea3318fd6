/*
 * Code-behind for the layer-thaw dialog's content area. The view-model constructor only sets the
 * view model as DataContext, and the parameterless one just loads the markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;

namespace GalriNor.App.Views
{
public partial class LayerThawDialogContent : UserControl
    {
        public LayerThawDialogContent()
        {
            InitializeComponent();
        }

        public LayerThawDialogContent(global::GalriNor.App.ViewModels.LayerThawDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
    }
}
