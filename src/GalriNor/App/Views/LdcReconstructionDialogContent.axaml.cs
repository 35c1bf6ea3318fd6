/*
 * Content view of the LDC reconstruction dialog. It takes the view model as DataContext. It also
 * exposes a static converter that markup can use to turn each ISketchSegment into a straight line
 * geometry from (X1, Y1) to (X2, Y2) for the preview. A null segment converts to null, so no
 * geometry is produced for it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Boundary;
using GalriNor.App.Models.Survey;

namespace GalriNor.App.Views
{
public partial class LdcReconstructionDialogContent : UserControl
    {
        public const double DesignWidth = 1268;
        public const double DesignHeight = 662;

        /// <summary>
        /// Draws one preview segment; its coordinates are already scaled to the 404 by 477 preview.
        /// </summary>
        public static readonly IValueConverter SegmentGeometry =
            new FuncValueConverter<ISketchSegment, Avalonia.Media.Geometry>(segment => segment is null ? null : new Avalonia.Media.LineGeometry(new Point(segment.X1, segment.Y1), new Point(segment.X2, segment.Y2)));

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
