/*
 * Control that only loads its markup and publishes fixed design width and height constants for
 * outside use.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class CloudSyncDialogContent : UserControl
{
    public const double ContentDesignWidth = 700;
    public const double ContentDesignHeight = 460;

    public CloudSyncDialogContent()
    {
        InitializeComponent();
    }
}
