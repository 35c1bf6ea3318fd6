using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using GalriNor.App.ViewModels;

namespace GalriNor.App.Views
{
    /// <summary>
    /// Bare content control — no Window chrome, no own title bar.
    /// </summary>
    public partial class PasteSurfaceDialogContent : UserControl
    {
        /// <summary>Preferred content size for the hosting panel.</summary>
        public const double PreferredWidth = 438;
        /// <summary>
        /// The host sizes its panel from these, so keep them in step with the XAML layout.
        /// </summary>
        public const double PreferredHeight = 224;

        public PasteSurfaceDialogContent()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sets the DataContext for hosts that build the content in code instead of binding it.
        /// </summary>
        public PasteSurfaceDialogContent(PasteSurfaceDialogViewModel vm) : this()
        {
            DataContext = vm;
        }
    }
}
