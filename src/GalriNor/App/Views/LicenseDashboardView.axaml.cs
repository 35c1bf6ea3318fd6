/*
 * Code-behind for the license dashboard view. It only loads its markup and publishes a 1090 by 920
 * design size as constants.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GalriNor.App.Views
{
public partial class LicenseDashboardView : UserControl
    {
        public const double DesignWidth = 1090;
        public const double DesignHeight = 920;

        public LicenseDashboardView()
        {
            InitializeComponent();
        }
    }
}
