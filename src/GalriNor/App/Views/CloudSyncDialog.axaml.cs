/*
 * Window whose public CloseDialog method lets outside code close it without returning a result.
 */
using Avalonia.Controls;

namespace GalriNor.App.Views;

public partial class CloudSyncDialog : Window
{
    public CloudSyncDialog()
    {
        InitializeComponent();
    }

    public void CloseDialog()
    {
        Close();
    }
}
