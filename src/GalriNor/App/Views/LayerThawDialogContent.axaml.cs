using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models;

namespace GalriNor.App.Views
{
/// <summary>
/// Same view model and control lookups as LayerThawDialog, but with no close or message wiring.
/// </summary>
public class LayerThawDialogContent : UserControl
    {
        internal Canvas? HeaderCanvas;
        internal ListBox? LayerList;
        internal Canvas? ContentCanvas;
        internal Button? ConfirmButton;
        internal Button? CancelButton;

        public LayerThawDialogContent()
        {
            InitializeComponent();
        }

        public LayerThawDialogContent(global::GalriNor.App.ViewModels.LayerThawDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            HeaderCanvas = this.FindControl<Canvas>("Canvas");
            LayerList = this.FindControl<ListBox>("LayerListBox");
            ContentCanvas = this.FindControl<Canvas>("Canvas");
            ConfirmButton = this.FindControl<Button>("OkButton");
            CancelButton = this.FindControl<Button>("CancelButton");
        }
    }
}
