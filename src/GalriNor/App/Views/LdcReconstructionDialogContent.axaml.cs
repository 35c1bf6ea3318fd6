using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views
{
/// <summary>
/// Embeddable form of the reconstruction dialog; the design constants give its layout size.
/// </summary>
public class LdcReconstructionDialogContent : UserControl
    {
        public const double DesignWidth = 1268;
        public const double DesignHeight = 662;

        internal Canvas? RootCanvas;
        internal Canvas? PlotCanvas;
        internal Canvas? AxisCanvas;
        internal Canvas? GridCanvas;
        internal Canvas? LegendCanvas;
        internal Canvas? CurveCanvas;

        public LdcReconstructionDialogContent()
        {
            InitializeComponent();
        }

        public LdcReconstructionDialogContent(global::GalriNor.App.ViewModels.LdcReconstructionDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            RootCanvas = this.FindControl<Canvas>("PointInputPane");
            PlotCanvas = this.FindControl<Canvas>("ZeroInputPane");
            AxisCanvas = this.FindControl<Canvas>("UnassignedButtonsPane");
            GridCanvas = this.FindControl<Canvas>("GroupListPane");
            LegendCanvas = this.FindControl<Canvas>("StatusPane");
            CurveCanvas = this.FindControl<Canvas>("Canvas");
        }
    }
}
