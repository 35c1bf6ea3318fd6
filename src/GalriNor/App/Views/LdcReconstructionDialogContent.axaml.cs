using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views
{
/// <summary>
/// Embeddable form of the reconstruction dialog; the design constants give its layout size.
/// </summary>
public partial class LdcReconstructionDialogContent : UserControl
    {
        public const double DesignWidth = 1268;
        public const double DesignHeight = 662;

        public LdcReconstructionDialogContent()
        {
            InitializeComponent();
        }

        public LdcReconstructionDialogContent(global::GalriNor.App.ViewModels.LdcReconstructionDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
    }
}
